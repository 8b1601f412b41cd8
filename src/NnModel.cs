/*
 * Loads a neural-network ensemble from a JSON file and runs forward inference on it in plain
 * arithmetic. Load reads the column names, layer sizes, normalization statistics and each member's
 * flat weight and bias arrays. Optional keys for validation metrics and mode settings keep their
 * field defaults when absent. Predict standardizes the raw inputs, passes them through every
 * member's layers, de-standardizes the outputs and averages them across members. Predict needs a
 * model built by Load whose arrays agree with InputCount, OutputCount and HiddenSizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WaterRocketGroundStation
{
    // ─────────────────────────────────── 神经网络模型
    // 读取训练脚本导出的 model.json，做纯数学前向推理。
    internal sealed class NnModel
    {
        public string[] InputColumns, OutputColumns;             // 输入列名 / 输出列名
        public double[] XMean, XStd, YMean, YStd;        // 输入/输出标准化参数
        public int InputCount, OutputCount;
        public int[] HiddenSizes;
        /// <summary>
        /// Indexed as [member][layer][flat]. The weight from input i to output j of a layer sits at
        /// j*fin+i.
        /// </summary>
        public double[][][] EnsembleWeights;              // 集成若干模型
        /// <summary>
        /// Indexed as [member][layer][j], with one bias per output of that layer.
        /// </summary>
        public double[][][] EnsembleBiases;
        // 模型类型：absolute / dynamics / integrator
        public string Mode = "absolute";
        public string[] StateColumns = new string[0];             // 状态列
        public string[] ConstColumns = new string[0];             // 常量列
        public string DtColumn = "dt";                          // integrator 的步长列
        public double IntegratorStep = 0.05;                    // 默认步长
        public double ValRmseTotal, ValR2Total;                        // 验证集
        public static NnModel Load(string path)
        {
            // MaxJsonLength is raised to int.MaxValue so that large weight files do not exceed the
            // serializer's length limit.
            var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var d = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            var m = new NnModel();
            // Every array goes through NnJson.Arr so that either array form the serializer returns
            // is accepted. A required key that is missing makes the dictionary indexer throw.
            m.InputColumns = NnJson.Arr(d["input_columns"]).Select(o => o.ToString()).ToArray();
            m.OutputColumns = NnJson.Arr(d["output_columns"]).Select(o => o.ToString()).ToArray();
            // InvariantCulture makes number conversion independent of the machine's regional
            // settings.
            m.InputCount = Convert.ToInt32(d["input_count"], CultureInfo.InvariantCulture);
            m.OutputCount = Convert.ToInt32(d["output_count"], CultureInfo.InvariantCulture);
            m.HiddenSizes = NnJson.Arr(d["hidden_sizes"]).Select(o => Convert.ToInt32(o, CultureInfo.InvariantCulture)).ToArray();
            m.XMean = JArray(d, "x_mean"); m.XStd = JArray(d, "x_std");
            m.YMean = JArray(d, "y_mean"); m.YStd = JArray(d, "y_std");
            var ens = NnJson.Arr(d["ensembles"]);
            m.EnsembleWeights = new double[ens.Length][][]; m.EnsembleBiases = new double[ens.Length][][];
            for (int e = 0; e < ens.Length; e++)
            {
                // Each ensemble entry and each layer entry must be a JSON object, or the cast
                // throws.
                var md = (Dictionary<string, object>)ens[e];
                var layers = NnJson.Arr(md["layers"]);
                m.EnsembleWeights[e] = new double[layers.Length][];
                m.EnsembleBiases[e] = new double[layers.Length][];
                for (int l = 0; l < layers.Length; l++)
                {
                    var ld = (Dictionary<string, object>)layers[l];
                    m.EnsembleWeights[e][l] = JArray(ld, "w_flat");
                    m.EnsembleBiases[e][l] = JArray(ld, "b");
                }
            }
            // Optional keys are read only when present; otherwise the defaults stay: 0 for the
            // metrics, "absolute", empty column arrays, "dt" and 0.05.
            if (d.ContainsKey("val_rmse_total")) m.ValRmseTotal = Convert.ToDouble(d["val_rmse_total"], CultureInfo.InvariantCulture);
            if (d.ContainsKey("val_r2_total")) m.ValR2Total = Convert.ToDouble(d["val_r2_total"], CultureInfo.InvariantCulture);
            if (d.ContainsKey("mode")) m.Mode = d["mode"].ToString();
            if (d.ContainsKey("state_columns")) m.StateColumns = NnJson.Arr(d["state_columns"]).Select(o => o.ToString()).ToArray();
            if (d.ContainsKey("const_columns")) m.ConstColumns = NnJson.Arr(d["const_columns"]).Select(o => o.ToString()).ToArray();
            if (d.ContainsKey("dt_column")) m.DtColumn = d["dt_column"].ToString();
            if (d.ContainsKey("integrator_step")) m.IntegratorStep = Convert.ToDouble(d["integrator_step"], CultureInfo.InvariantCulture);
            return m;
        }

        /// <summary>
        /// Converts every element of the array under key to double. A missing key throws, and a
        /// non-array value gives an empty result.
        /// </summary>
        private static double[] JArray(Dictionary<string, object> d, string key)
        {
            var arr = NnJson.Arr(d[key]);
            var v = new double[arr.Length];
            for (int i = 0; i < arr.Length; i++) v[i] = Convert.ToDouble(arr[i], CultureInfo.InvariantCulture);
            return v;
        }

        // 前向推理：raw=InputCount 个输入，返还 OutputCount 个输出
        public double[] Predict(double[] raw)
        {
            int eTotal = EnsembleWeights.Length;
            var output = new double[OutputCount];
            for (int e = 0; e < eTotal; e++)
            {
                var x = new double[InputCount];
                // Z-score standardization, for example raw 12 with mean 10 and std 2 gives 1.0. It
                // is recomputed for every member because x is replaced layer by layer.
                for (int i = 0; i < InputCount; i++) x[i] = (raw[i] - XMean[i]) / XStd[i];
                var w = EnsembleWeights[e];
                var b = EnsembleBiases[e];
                // The layer count comes from the stored weights, so it must equal
                // HiddenSizes.Length + 1.
                int L = w.Length;
                for (int l = 0; l < L; l++)
                {
                    // Layer widths are derived from the sizes. With InputCount 3, HiddenSizes [16,
                    // 8] and OutputCount 2, the layers are 3→16, 16→8 and 8→2, so w[0] has 48
                    // weights, w[1] has 128 and w[2] has 16.
                    int fin = (l == 0) ? InputCount : HiddenSizes[l - 1];
                    int fout = (l == L - 1) ? OutputCount : HiddenSizes[l];
                    var y = new double[fout];
                    for (int j = 0; j < fout; j++)
                    {
                        double s = b[l][j];
                        for (int i = 0; i < fin; i++) s += x[i] * w[l][j * fin + i];
                        y[j] = (l == L - 1) ? s : Math.Max(0.0, s);      // 最后一层线性，其余 ReLU
                    }
                    // The layer's output becomes the next layer's input.
                    x = y;
                }
                // Undoes output standardization and adds the result to the sum. For example, 0.5
                // with std 4 and mean 1 gives 3.
                for (int j = 0; j < OutputCount; j++) output[j] += x[j] * YStd[j] + YMean[j];
            }
            // Averages the members: two members giving 3 and 5 yield 4.
            for (int j = 0; j < OutputCount; j++) output[j] /= eTotal;
            return output;
        }
    }

}
