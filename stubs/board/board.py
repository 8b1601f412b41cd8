#!/usr/bin/env python3
"""Stand-in for the flight-controller board on the serial port, because this machine has no board.

It opens a pseudo-terminal and links it as /dev/ttyUSB9 (run as root: it writes into /dev).
While the ground station has the port open it streams ANO telemetry from a simple simulated
flight (pad, boost, coast, chute, landed, repeat) and answers GET / SET / SETALL / ZEROCAL /
YAWZERO as described in the station's protocol text; other text is left unanswered.
  python3 board.py [--link /dev/ttyUSB9] [--extended] [--gps] [--hello]
"""
import argparse, math, os, re, select, signal, struct, sys, termios, time, tty

G = 9.81
NUMBER = re.compile(r"[-+]?(\d+(\.\d*)?|\.\d+)$")  # the station's value regex: no exponent, no nan

# name: [value, integer row, min, max] - the station's default grid (BoardParameterGrid.Core.cs)
PARAMS = {n: [v, i, lo, hi] for n, v, i, lo, hi in (
    ("Kp_att_pitch", 120.0, False, 0, 999), ("Kp_att_roll", 10.0, False, 0, 999),
    ("Kd_att_pitch", 0.0, False, 0, 999), ("Kd_att_roll", 0.0, False, 0, 999),
    ("ATTITUDE_DEADBAND_PITCH_DEG", 2.0, False, 0, 90), ("ATTITUDE_DEADBAND_ROLL_DEG", 0.5, False, 0, 90),
    ("YAW_SERVO_ANGLE_LIMIT_DEG", 10.0, False, 0, 90),
    ("PWM_AMPLITUDE_PE9_US", 161, True, 0, 1000), ("PWM_AMPLITUDE_PE11_US", 161, True, 0, 1000),
    ("PWM_AMPLITUDE_PD12_US", 222, True, 0, 1000), ("PWM_AMPLITUDE_PD13_US", 222, True, 0, 1000),
    ("PWM_CENTER_PE9_US", 1730, True, 500, 2500), ("PWM_CENTER_PE11_US", 1530, True, 500, 2500),
    ("PWM_CENTER_PD12_US", 1568, True, 500, 2500), ("PWM_CENTER_PD13_US", 1370, True, 500, 2500))}


def param_line(name):
    v, is_int, _, _ = PARAMS[name]
    return "PARAM %s=%s" % (name, "%d" % v if is_int else "%.3f" % v)


def aa(fid, fmt, *values):  # ANO v2 frame: AA AA id len payload(big-endian) sum
    p = struct.pack(">" + fmt, *values)
    b = bytes((0xAA, 0xAA, fid, len(p))) + p
    return b + bytes((sum(b) & 0xFF,))


def ab(fid, fmt, *values):  # ANO v7 frame: AB src dst id len16 payload(little-endian) sc ac
    p = struct.pack("<" + fmt, *values)
    b = bytes((0xAB, 0xFF, 0xAF, fid)) + struct.pack("<H", len(p)) + p
    sc = ac = 0
    for x in b:
        sc = (sc + x) & 0xFF
        ac = (ac + sc) & 0xFF
    return b + bytes((sc, ac))


def i16(v):
    return max(-32768, min(32767, int(round(v))))


class Flight:
    """pad 3 s, boost 1.5 s at +9 m/s^2, coast to apogee, chute down at 3 m/s, landed 5 s."""
    PHASES = ("pad", "boost", "coast", "chute", "landed")

    def __init__(self):
        self.phase, self.pt, self.ft = 0, 0.0, 0.0  # phase, time in phase, time since launch
        self.alt = self.vz = self.x = self.y = 0.0
        self.yaw_t = 0.0  # yaw ramps only while flying; YAWZERO resets it to the zero crossing
        self.bias = 0.8   # gyro bias in deg/s until ZEROCAL
        self.hold = False  # calibration keeps the rocket on the ground
        self.step(0.0)

    @property
    def still(self):
        return self.PHASES[self.phase] in ("pad", "landed")

    def net_accel(self):  # boost thrust, free fall, or chute drag pulling vz to -3 m/s
        return (0.0, 9.0, -G, 1.5 * (-3.0 - self.vz), 0.0)[self.phase]

    def step(self, dt):
        name = self.PHASES[self.phase]
        if not self.hold:
            self.pt += dt
        a_net = self.net_accel()
        if not self.still:
            self.vz += a_net * dt
            self.alt += self.vz * dt
            self.x += 0.6 * dt
            self.y += 0.25 * dt
            self.ft += dt
            self.yaw_t += dt
        nxt = ((name == "pad" and self.pt >= 3.0) or (name == "boost" and self.pt >= 1.5) or
               (name == "coast" and self.vz <= 0) or (name == "chute" and self.alt <= 0) or
               (name == "landed" and self.pt >= 5.0))
        if nxt:
            self.phase, self.pt = (self.phase + 1) % 5, 0.0
            if self.PHASES[self.phase] == "landed":
                self.alt = self.vz = 0.0
            if self.PHASES[self.phase] == "pad":
                self.x = self.y = self.ft = 0.0
        self.accel = 0.0 if self.phase == 2 else self.net_accel() + G  # what the accelerometer reads
        flying = not self.still
        amp_r = 6.0 * 20.0 / (10.0 + PARAMS["Kp_att_roll"][0]) if flying else 0.0
        amp_p = 5.0 if flying else 0.0
        w_r, w_p = 2 * math.pi * 0.5, 2 * math.pi * 0.3
        self.roll, self.pitch = amp_r * math.sin(w_r * self.ft), amp_p * math.sin(w_p * self.ft)
        self.rates = [amp_r * w_r * math.cos(w_r * self.ft), amp_p * w_p * math.cos(w_p * self.ft), 0.0]
        u = (self.yaw_t / 12.0) % 1.0  # triangle 0 -> 30 -> -30 -> 0 every 12 s
        self.yaw = 120.0 * u if u < 0.25 else 60.0 - 120.0 * u if u < 0.75 else 120.0 * u - 120.0
        if flying:
            self.rates[2] = 10.0 if (u < 0.25 or u >= 0.75) else -10.0

    def pwm(self):
        out = []
        for pin, angle, db in (("PE9", self.pitch, "PITCH"), ("PE11", -self.pitch, "PITCH"),
                               ("PD12", self.roll, "ROLL"), ("PD13", -self.roll, "ROLL")):
            amp, centre = PARAMS["PWM_AMPLITUDE_%s_US" % pin][0], PARAMS["PWM_CENTER_%s_US" % pin][0]
            if abs(angle) < PARAMS["ATTITUDE_DEADBAND_%s_DEG" % db][0]:
                angle = 0.0
            out.append(int(centre + max(-amp, min(amp, amp * angle / 15.0))))
        return out


class Board:
    def __init__(self, args):
        self.args, self.sim, self.open, self.rx, self.tail, self.events, self.tick = args, Flight(), False, b"", b"", [], 0
        self.master, slave = os.openpty()
        tty.setraw(self.master)
        self.pts = os.ttyname(slave)
        os.close(slave)
        os.chmod(self.pts, 0o666)  # the station need not run as root
        os.set_blocking(self.master, False)

    def send(self, data):
        """Writes one frame or line whole. A frame cut short by a full port is finished before
        anything else is written; while it cannot be, new frames and lines are dropped."""
        if not self.open:
            return
        if isinstance(data, str):
            data = (data + "\r\n").encode("ascii")
        if self.tail:
            self.tail = self.write(self.tail)
            if self.tail:
                return
        self.tail = self.write(data)

    def write(self, data):
        try:
            return data[os.write(self.master, data):]
        except BlockingIOError:
            return data

    def telemetry(self):
        s, ext = self.sim, self.args.extended
        gyro = [i16((r + s.bias) * 131.0) for r in s.rates]
        acc = [i16(s.accel * math.sin(math.radians(s.pitch)) / G * 16384),
               i16(-s.accel * math.sin(math.radians(s.roll)) / G * 16384),
               i16(s.accel * math.cos(math.radians(s.roll)) * math.cos(math.radians(s.pitch)) / G * 16384)]
        self.send(aa(0x01, "hhhiBB", i16(s.roll * 100), i16(s.pitch * 100), i16(s.yaw * 100),
                     int(round(s.alt * 100)), s.phase, 0 if s.still else 1))
        if ext:
            c, k = math.cos(math.radians(s.yaw)), math.sin(math.radians(s.yaw))
            self.send(aa(0x02, "9h", *acc, *gyro, i16(30 * c + 20 * k), i16(30 * k - 20 * c), 40))
            self.send(aa(0xF0, "4H", *s.pwm()))
        else:
            self.send(aa(0x02, "6h", *acc, *gyro))
        if self.tick % 5 == 0:
            thr = {"boost": 1900, "coast": 1200, "chute": 1100}.get(Flight.PHASES[s.phase], 1000)
            rol = 1500 if s.still else i16(1500 + 60 * math.sin(2 * math.pi * 0.2 * s.ft))
            self.send(aa(0x03, "10h", thr, 1500, rol, 1500, 1000 if s.still else 2000, 1000, 1000, 1000, 1000, 1000))
            if self.args.gps:
                lat, lon = 22.5 + s.y / 111320.0, 113.9 + s.x / (111320.0 * math.cos(math.radians(22.5)))
                moving = not s.still
                self.send(ab(0x30, "BBiiihhhBBB", 3, 12, int(lon * 1e7), int(lat * 1e7), int(round(s.alt * 100)),
                             25 if moving else 0, 60 if moving else 0, i16(-s.vz * 100), 1, 1, 1))
            else:
                self.send(aa(0x33, "hhh", i16(s.x * 100), i16(s.y * 100), i16(s.alt * 100)))
            self.send(aa(0xF1, "i", int(round(s.vz * 1000))))
        self.tick += 1

    def assign(self, item):
        name, _, text = item.partition("=")
        p = PARAMS.get(name.strip())
        text = text.strip()
        if p is None or not NUMBER.match(text):
            return False
        v = float(text)
        if p[1] and not v.is_integer() or not p[2] <= v <= p[3]:
            return False
        p[0] = int(v) if p[1] else v
        self.send(param_line(name.strip()))
        return True

    def command(self, line):
        if line == "GET":
            for name in PARAMS:
                self.send(param_line(name))
            self.send("PARAMS END")
        elif line.startswith("SET "):
            if not self.assign(line[4:]):
                self.send("ERR SET")
        elif line.startswith("SETALL "):
            ok = all(self.assign(item) for item in line[7:].split(","))
            self.send("OK SETALL" if ok else "ERR SETALL")
        elif line == "ZEROCAL":
            if self.sim.hold:
                return
            if not self.sim.still:
                self.send("WRGS:CALIB_FAILED vehicle is moving")
                return
            self.sim.hold = True
            self.send("WRGS:CALIB_STARTED")
            now = time.monotonic()
            self.events += [(now + 1.0, lambda: self.send("WRGS:CALIB_STEP 1/1 keep the rocket level and still")),
                            (now + 2.5, self.calibrated)]
        elif line == "YAWZERO":
            self.sim.yaw_t = 0.0
        # anything else is custom text: a board leaves it unanswered

    def calibrated(self):
        self.sim.bias, self.sim.hold = 0.0, False
        self.send("WRGS:CALIB_DONE")

    def receive(self):
        try:
            self.rx += os.read(self.master, 4096)
        except (BlockingIOError, OSError):
            return
        *lines, self.rx = re.split(rb"[\r\n]", self.rx)
        self.rx = self.rx[-512:]
        for raw in lines:
            line = raw.decode("ascii", "replace").strip()
            if line:
                self.command(line)

    def run(self):
        poller = select.poll()
        poller.register(self.master, select.POLLIN)
        next_tick = time.monotonic()
        while True:
            now = time.monotonic()
            for ev in [e for e in self.events if e[0] <= now]:
                self.events.remove(ev)
                ev[1]()
            if now >= next_tick:
                self.sim.step(0.02)
                self.telemetry()
                next_tick = max(next_tick + 0.02, now)
            wait = max(0.0, min([next_tick] + [e[0] for e in self.events]) - time.monotonic())
            ready = poller.poll(wait * 1000)
            hup = any(r & select.POLLHUP for _, r in ready)
            was_open, self.open = self.open, not hup
            if hup:  # no station has the port open; poll would return at once
                if was_open:  # drop what it left unread, so the next open starts clean
                    termios.tcflush(self.master, termios.TCIOFLUSH)
                time.sleep(wait)
            elif not was_open:  # the station just opened the port
                self.rx = self.tail = b""
                if self.args.hello:
                    self.send("WRGS:HELLO PROTO=1.0 BOARD=WR-F407 CAPS=%s SERIAL=000001"
                              % ("0x000F" if self.args.extended else "0x0003"))
            if self.open and any(r & select.POLLIN for _, r in ready):
                self.receive()


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the flight-controller board (pty + ANO telemetry)")
    ap.add_argument("--link", default="/dev/ttyUSB9")
    ap.add_argument("--extended", action="store_true", help="magnetometer in 0x02 and the 0xF0 PWM frame")
    ap.add_argument("--gps", action="store_true", help="AB 0x30 GPS instead of AA 0x33 relative position")
    ap.add_argument("--hello", action="store_true", help="send WRGS:HELLO each time the port is opened")
    args = ap.parse_args()
    board = Board(args)
    if os.path.lexists(args.link):
        if not os.path.islink(args.link):
            sys.exit("%s exists and is not a link" % args.link)
        os.unlink(args.link)
    os.symlink(board.pts, args.link)
    for sig in (signal.SIGTERM, signal.SIGINT):
        signal.signal(sig, lambda *_: sys.exit(0))
    print("board stand-in: %s -> %s" % (args.link, board.pts), flush=True)
    try:
        board.run()
    finally:
        if os.path.islink(args.link) and os.readlink(args.link) == board.pts:
            os.unlink(args.link)


if __name__ == "__main__":
    main()
