# -*- coding: utf-8 -*-
# 原仓库缺少此脚本：按地面站调用方（NnTrain 的参数、进度解析与 NnModel.Load 的格式）重新编写。
"""神经网络训练（地面站“模型训练”页调用）。

读取数据集 CSV（首列 time，其余为字段列），训练若干个 ReLU 全连接网络（集成），
写出 model.json（供地面站 NnModel 推理）与 metrics.json。需要 numpy。
每隔若干轮（至少每 2 秒）输出一行 "epoch=N ..."，地面站据此更新进度条。
"""
import argparse, csv, glob, json, math, os, sys, time
for _stream in (sys.stdout, sys.stderr):   # 地面站按 UTF-8 逐行读取输出
    _stream.reconfigure(encoding="utf-8", line_buffering=True)
try:
    import numpy as np
except ImportError:
    print("训练失败：当前 Python 缺少 numpy。请在“程序设置”点击“配置文件夹 Python”，或执行 pip install numpy。", flush=True)
    sys.exit(1)

MIN_ROWS = 5


def log(text):
    print(text, flush=True)


def names(parts):
    # 自定义常量名可能含空格，被命令行拆开后在这里重新拼合
    return [x.strip() for x in " ".join(parts).split(",") if x.strip()]


def load_set(path, inputs, outputs, args):
    name = os.path.splitext(os.path.basename(path))[0]
    with open(path, encoding="utf-8-sig", newline="") as f:
        rows = list(csv.reader(f))
    if not rows:
        log("[警告] 数据集 %s 为空，已自动跳过" % name); return None
    header = [h.strip() for h in rows[0]]
    for c, v in (kv.rsplit("=", 1) for kv in args.const):   # 训练页“添加自定义输入”的常量：注入缺少该列的数据集
        if c not in header:
            header.append(c); rows[1:] = [r + [v] for r in rows[1:]]
    cols = list(dict.fromkeys(inputs + outputs))
    missing = [c for c in cols if c not in header]
    if missing:
        log("[警告] 数据集 %s 缺少列 %s，已自动跳过" % (name, ",".join(missing))); return None
    idx = [header.index(c) for c in cols]
    data = []
    for r in rows[1:]:
        try:
            v = [float(r[i]) for i in idx]
        except (ValueError, IndexError):
            continue
        if all(math.isfinite(x) for x in v):
            data.append(v)
    a = np.array(data, dtype=float).reshape(-1, len(cols))
    if len(a) < MIN_ROWS:
        log("[警告] 数据集 %s 数据行过少（%d 行），已自动跳过" % (name, len(a))); return None
    t = a[:, cols.index("time")]
    if args.time_range:
        lo, hi = (float(x) for x in args.time_range.split(":"))
        a = a[(t >= lo) & ((hi <= 0) | (t <= hi))]
        if len(a) < MIN_ROWS:
            log("[警告] 数据集 %s 时间筛选后数据不足（%d 行），已自动跳过" % (name, len(a))); return None
    if args.outlier_sigma > 0:
        mu, sd = a.mean(0), a.std(0)
        z = np.abs(a - mu) / np.where(sd > 0, sd, 1)
        z[:, cols.index("time")] = 0
        a = a[(z <= args.outlier_sigma).all(1)]
        if len(a) < MIN_ROWS:
            log("[警告] 数据集 %s 剔除异常值后数据行过少，已自动跳过" % name); return None
    lagged = [c for c in inputs if c in outputs and c != "time"]
    if lagged:
        # 同时是输出的输入列取上一时刻的值：x(t-1) → y(t)
        if len(a) - 1 < MIN_ROWS:
            log("[警告] 数据集 %s 有效相邻时刻对不足（%d 对），已自动跳过" % (name, len(a) - 1)); return None
        x = np.column_stack([a[:-1, cols.index(c)] if c in lagged else a[1:, cols.index(c)] for c in inputs])
        y = a[1:, [cols.index(c) for c in outputs]]
    else:
        x = a[:, [cols.index(c) for c in inputs]]
        y = a[:, [cols.index(c) for c in outputs]]
    log("数据集 %s：%d 行" % (name, len(x)))
    return name, x, y


def init(sizes, members, seed):
    W, B = [], []
    for l in range(len(sizes) - 1):
        W.append(np.stack([np.random.default_rng(seed + m * 1000 + l).normal(0, math.sqrt(2.0 / sizes[l]), (sizes[l + 1], sizes[l])) for m in range(members)]))
        B.append(np.zeros((members, sizes[l + 1])))
    return W, B


def forward(W, B, x):
    acts, h = [x[None]], x[None]
    for l in range(len(W)):
        h = h @ W[l].transpose(0, 2, 1) + B[l][:, None, :]
        if l < len(W) - 1:
            h = np.maximum(h, 0)
        acts.append(h)
    return acts


def metrics(pred, y):
    err = pred - y
    rmse = np.sqrt((err ** 2).mean(0))
    var = ((y - y.mean(0)) ** 2).sum(0)
    r2 = np.where(var > 0, 1 - (err ** 2).sum(0) / np.where(var > 0, var, 1), 0.0)
    return rmse, r2, float(np.sqrt((err ** 2).mean())), float(r2.mean())


def write_json(path, obj):
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(obj, f, ensure_ascii=False, allow_nan=False)
    os.replace(tmp, path)


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--dataset-dir", default="")
    p.add_argument("--files", default="")
    p.add_argument("--inputs", nargs="+", required=True)
    p.add_argument("--outputs", nargs="+", required=True)
    p.add_argument("--const", action="append", default=[])
    p.add_argument("--epochs", type=int, default=3000)
    p.add_argument("--layers", type=int, default=3)
    p.add_argument("--width1", type=int, default=0)
    p.add_argument("--width2", type=int, default=0)
    p.add_argument("--width3", type=int, default=0)
    p.add_argument("--lr", type=float, default=0.003)
    p.add_argument("--wd", type=float, default=0.0001)
    p.add_argument("--patience", type=int, default=300)
    p.add_argument("--seed", type=int, default=42)
    p.add_argument("--ensembles", type=int, default=3)
    p.add_argument("--kfold", type=int, default=0)
    p.add_argument("--val-groups", type=int, default=1)
    p.add_argument("--time-range", default="")
    p.add_argument("--outlier-sigma", type=float, default=0)
    p.add_argument("--model", required=True)
    p.add_argument("--metrics", default="")
    args = p.parse_args()
    inputs, outputs = names(args.inputs), names(args.outputs)
    if inputs[0] != "time":
        inputs = ["time"] + [c for c in inputs if c != "time"]

    files = [f for f in args.files.split(";") if f.strip()] if args.files else sorted(glob.glob(os.path.join(args.dataset_dir, "*.csv")))
    sets = []
    for f in files:
        if not os.path.isfile(f):
            log("[警告] 找不到数据集文件 %s，已自动跳过" % f); continue
        s = load_set(f, inputs, outputs, args)
        if s:
            sets.append(s)
    if not sets:
        raise RuntimeError("没有可用的数据集（全部数据集无效或被跳过）")

    x = np.concatenate([s[1] for s in sets]); y = np.concatenate([s[2] for s in sets])
    group = np.concatenate([np.full(len(s[1]), i) for i, s in enumerate(sets)])
    n, G = len(x), len(sets)
    members = max(1, args.ensembles)
    if args.kfold and G >= 2:
        members = max(members, G)   # 每个成员留出一组（留一组交叉验证）
        val = np.stack([group == m % G for m in range(members)])
        val_names = [s[0] for s in sets]
    elif G >= 2:
        k = min(max(1, args.val_groups), G - 1)
        v = np.isin(group, range(G - k, G))
        val = np.stack([v] * members)
        val_names = [s[0] for s in sets[G - k:]]
    else:
        v = np.zeros(n, bool)
        if n >= 2 * MIN_ROWS:
            v[4::5] = True   # 单组数据：每 5 行取 1 行作验证
        val = np.stack([v] * members)
        val_names = []
    train = ~val
    has_val = bool(val.any())
    log("共 %d 组 %d 行；输入 %d 个，输出 %d 个；集成 %d 个；验证组：%s" % (G, n, len(inputs), len(outputs), members, "、".join(val_names) or "无（单组数据集，每 5 行取 1 行验证）"))

    xm, xs = x.mean(0), x.std(0); xs[xs <= 0] = 1.0
    ym, ys = y.mean(0), y.std(0); ys[ys <= 0] = 1.0
    xn, yn = (x - xm) / xs, (y - ym) / ys
    widths = [args.width1, args.width2, args.width3]
    hidden = [(widths[i] if i < 3 and widths[i] > 0 else 64) for i in range(max(1, args.layers))]
    sizes = [len(inputs)] + hidden + [len(outputs)]
    W, B = init(sizes, members, args.seed)
    params = W + B
    m1 = [np.zeros_like(q) for q in params]; m2 = [np.zeros_like(q) for q in params]
    best = [q.copy() for q in params]
    best_loss = np.full(members, np.inf); wait = np.zeros(members, int)
    tr_cnt = np.maximum(train.sum(1), 1)[:, None, None]; va_cnt = np.maximum(val.sum(1), 1)
    every = max(1, args.epochs // 200)

    def save(epochs_run):
        bw, bb = best[:len(W)], best[len(W):]
        pred = forward(bw, bb, xn)[-1] * ys + ym            # (成员, 行, 输出)
        cover = val if has_val else np.ones_like(val)
        c = cover.sum(0)
        rows = c > 0
        ens = (pred * cover[:, :, None]).sum(0)[rows] / c[rows][:, None]
        rmse, r2, rt, r2t = metrics(ens, y[rows])
        model = {"mode": "absolute", "input_columns": inputs, "output_columns": outputs,
                 "input_count": len(inputs), "output_count": len(outputs), "hidden_sizes": hidden,
                 "x_mean": xm.tolist(), "x_std": xs.tolist(), "y_mean": ym.tolist(), "y_std": ys.tolist(),
                 "ensembles": [{"layers": [{"w_flat": bw[l][m].ravel().tolist(), "b": bb[l][m].tolist()} for l in range(len(W))]} for m in range(members)],
                 "val_rmse_total": rt, "val_r2_total": r2t, "val_groups": val_names,
                 "const_columns": [k for k in inputs if k.startswith("const_")]}
        write_json(args.model, model)
        if args.metrics:
            write_json(args.metrics, {"epochs_run": epochs_run, "datasets": [s[0] for s in sets], "rows": n,
                                      "val_groups": val_names, "val_rows": int(rows.sum()) if has_val else 0,
                                      "val_rmse": dict(zip(outputs, rmse.tolist())), "val_r2": dict(zip(outputs, r2.tolist())),
                                      "val_rmse_total": rt, "val_r2_total": r2t})
        return rt, r2t

    last = time.monotonic()
    for ep in range(1, max(1, args.epochs) + 1):
        acts = forward(W, B, xn)
        se = ((acts[-1] - yn[None]) ** 2).mean(2)          # (成员, 行)
        tr_loss = (se * train).sum(1) / tr_cnt[:, 0, 0]
        va_loss = (se * val).sum(1) / va_cnt if has_val else tr_loss
        improved = va_loss < best_loss - 1e-9
        for q, bq in zip(params, best):
            bq[improved] = q[improved]
        best_loss = np.where(improved, va_loss, best_loss); wait = np.where(improved, 0, wait + 1)
        # 反向传播（仅训练行），Adam + 解耦权重衰减
        d = 2 * (acts[-1] - yn[None]) * train[:, :, None] / (tr_cnt * len(outputs))
        grads_w, grads_b = [None] * len(W), [None] * len(W)
        for l in range(len(W) - 1, -1, -1):
            grads_w[l] = d.transpose(0, 2, 1) @ acts[l]
            grads_b[l] = d.sum(1)
            if l > 0:
                d = (d @ W[l]) * (acts[l] > 0)
        for i, (q, g) in enumerate(zip(params, grads_w + grads_b)):
            m1[i] = 0.9 * m1[i] + 0.1 * g; m2[i] = 0.999 * m2[i] + 0.001 * g * g
            step = args.lr * (m1[i] / (1 - 0.9 ** ep)) / (np.sqrt(m2[i] / (1 - 0.999 ** ep)) + 1e-8)
            if i < len(W):
                q -= args.lr * args.wd * q
            q -= step
        stop = bool((wait >= args.patience).all())
        if ep % every == 0 or ep == args.epochs or stop or time.monotonic() - last >= 2:
            last = time.monotonic()
            log("epoch=%d loss=%.6f val_loss=%.6f best=%.6f" % (ep, tr_loss.mean(), va_loss.mean(), best_loss.mean()))
            rt, r2t = save(ep)
        if stop:
            log("验证损失已连续 %d 轮没有改善，提前停止。" % args.patience); break
    log("验证集 RMSE=%.6g  R²=%.4f" % (rt, r2t))
    log("模型已保存：" + args.model)


if __name__ == "__main__":
    try:
        main()
    except Exception as e:
        log("训练失败：%s" % e)
        sys.exit(1)
