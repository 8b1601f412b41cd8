# -*- coding: utf-8 -*-
# 原仓库缺少此脚本：按地面站“虚拟仿真”的调用方（RunPythonSimulation 的参数与 LoadTable 读取的 CSV）重新编写。
"""虚拟仿真：运行用户选择的 Python 计算程序，并把结果写成地面站可读取的 CSV。

用户程序的约定与 MATLAB/Octave 计算文件相同：
  1. 定义函数 simulate(wrgs)（或与文件同名的函数），返回结果；
  2. 或直接作为脚本运行，把结果赋给变量 wrgs_result；
  3. 或自行把 CSV 写到 wrgs["output_csv"]；也兼容 函数(output_csv, duration)。
wrgs 字典：output_csv、duration（s）、initial / setpoint（Roll、Pitch、Yaw，°）、
gains（Roll、Pitch、Yaw 各 Kp、Ki、Kd，共 9 个）、deadband（3 个，°）、
perturbations（[{"time": t, "angles": [dr, dp, dy]}, ...]）。
结果可以是行列表 [time, roll, pitch, yaw, ...]（取前 4 列），
或字典列表（键即 CSV 列名，如 time、roll、pitch、yaw、rate_roll、accel_x、vx、position_x_m 等）。
"""
import argparse, csv, inspect, io, os, runpy, sys, traceback


def floats(text):
    return [float(x) for x in text.split(",") if x.strip()]


def write_result(result, path):
    rows = list(result)
    if not rows:
        raise ValueError("计算结果为空")
    with open(path, "w", encoding="utf-8", newline="") as f:
        w = csv.writer(f)
        if isinstance(rows[0], dict):
            header = list(rows[0].keys())
            w.writerow(header)
            for r in rows:
                w.writerow([r.get(k, "") for k in header])
        else:
            w.writerow(["time", "roll", "pitch", "yaw"])
            for r in rows:
                w.writerow([float(v) for v in list(r)[:4]])


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--model", required=True)
    p.add_argument("--output", required=True)
    p.add_argument("--duration", type=float, required=True)
    p.add_argument("--initial", default="0,0,0")
    p.add_argument("--setpoint", default="0,0,0")
    p.add_argument("--gains", default="0,0,0,0,0,0,0,0,0")
    p.add_argument("--deadband", default="0,0,0")
    p.add_argument("--perturbations", default="")
    a = p.parse_args()
    model, output = os.path.abspath(a.model), os.path.abspath(a.output)
    perturbations = []
    for item in a.perturbations.split(";"):
        if item.strip():
            t, angles = item.split(":", 1)
            perturbations.append({"time": float(t), "angles": floats(angles)})
    wrgs = {"output_csv": output, "duration": a.duration, "initial": floats(a.initial), "setpoint": floats(a.setpoint),
            "gains": floats(a.gains), "deadband": floats(a.deadband), "perturbations": perturbations}
    if os.path.exists(output):
        os.remove(output)
    folder = os.path.dirname(model)
    sys.path.insert(0, folder)
    os.chdir(folder)
    # 地面站在程序结束后才读取输出管道，用户程序的打印先收集起来，避免管道写满卡住
    captured = io.StringIO()
    real_out, real_err = sys.stdout, sys.stderr
    sys.stdout = sys.stderr = captured
    try:
        ns = runpy.run_path(model, init_globals={"wrgs": wrgs}, run_name="wrgs_model")
        result = ns.get("wrgs_result")
        fn = ns.get("simulate") or ns.get(os.path.splitext(os.path.basename(model))[0])
        if result is None and callable(fn) and not os.path.exists(output):
            required = [q for q in inspect.signature(fn).parameters.values() if q.default is q.empty]
            result = fn(output, a.duration) if len(required) == 2 else fn(wrgs)
        if not os.path.exists(output) and result is not None:
            write_result(result, output)
    finally:
        sys.stdout, sys.stderr = real_out, real_err
    if not os.path.exists(output):
        raise RuntimeError("Python 程序没有生成 CSV。请定义 simulate(wrgs) 并返回结果，或在脚本中设置 wrgs_result，或写出 wrgs['output_csv']。")


if __name__ == "__main__":
    try:
        main()
    except Exception:
        # 错误信息保持简短：地面站等程序结束后才读取错误输出
        sys.stderr.write(traceback.format_exc()[-1500:])
        sys.exit(1)
