/*
 * Simulates an attitude loop with servo-driven rudders on a fixed 0.01 s step and scores the
 * traces it produces. It also holds small record types and a reader and writer for per-channel
 * user names stored as comment lines. Every public Run overload fills in defaults and passes
 * through to RunCore. RunGuided reaches RunCore with a GuidanceConfig, which adds an outer
 * position and velocity loop that produces roll and pitch targets and a thrust value. Each step
 * applies any perturbations that are due, runs a PID per axis and models the servo and linkage to
 * get torque. It then integrates rate and angle, moves the body along its thrust direction and
 * appends a Sample. Calculate reduces one axis of such a list to a Metric.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// Stores up to 12 channel names as Base64-encoded UTF-8 in lines that start with Prefix, so
    /// arbitrary text cannot break the line format.
    /// </summary>
    static class RecordedUserNames
    {
        const string Prefix = "# WRGS_USER_NAME ";

        /// <summary>
        /// Channels are numbered from 1 in the order the names arrive, and names past the twelfth
        /// are dropped. A null name is written as an empty one.
        /// </summary>
        internal static void Write(TextWriter writer, IEnumerable<string> names)
        {
            int channel = 0;
            foreach (string name in names.Take(12))
                writer.WriteLine(Prefix + (++channel) + " " + Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(name ?? "")));
        }

        /// <summary>
        /// Returns a 12-slot array indexed by channel minus one. Slots for channels that never
        /// appear stay null, and a later line for the same channel overwrites an earlier one.
        /// Returns null when no line decodes.
        /// </summary>
        internal static string[] Read(string file)
        {
            string[] names = new string[12];
            bool found = false;
            // The reader detects a byte order mark and otherwise reads the file as UTF-8.
            using (StreamReader reader = new StreamReader(file, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Only the leading block of comment lines is scanned. The first non-blank line
                    // that does not start with '#' ends the search, so names placed after the data
                    // are never read.
                    if (!line.TrimStart().StartsWith("#")) break;
                    // The prefix must start at column 0, even though the header test above allows
                    // leading whitespace. Lines over 4096 characters are skipped.
                    if (!line.StartsWith(Prefix, StringComparison.Ordinal) || line.Length > 4096)
                        continue;
                    string[] parts = line.Substring(Prefix.Length).Split(new[] { ' ' }, 2);
                    int channel;
                    if (parts.Length != 2 || !int.TryParse(parts[0], out channel)
                        || channel < 1 || channel > names.Length)
                        continue;
                    try
                    {
                        // The decoder is created to throw on invalid bytes, so a payload that is
                        // bad Base64 or bad UTF-8 is skipped through the catches below and leaves
                        // that slot unchanged.
                        names[channel - 1] = new UTF8Encoding(false, true).GetString(
                            Convert.FromBase64String(parts[1]));
                        found = true;
                    }
                    catch (FormatException) { }
                    catch (DecoderFallbackException) { }
                }
            }
            return found ? names : null;
        }
    }

    /// <summary>
    /// Holds a single flag, and LegacyNoPwmMag is always its inverse, so setting IncludePwmMag
    /// switches both.
    /// </summary>
    public static class ProtocolProfile
    {
        public static bool IncludePwmMag { get; set; }
        public static bool LegacyNoPwmMag { get { return !IncludePwmMag; } }
    }

    /// <summary>
    /// One recorded time step. The three-element arrays are indexed 0, 1, 2 for roll, pitch and
    /// yaw, the same order Calculate uses.
    /// </summary>
    public class Sample
    {
        public double T, Latitude, Longitude;
        public bool HasGps, HasDifferentialGps, HasSbus;
        public const int UserDataChannelCount = 12;
        public int FrameId, UpdatedMask;
        public double[] Angle = new double[3], Setpoint = new double[3], Rate = new double[3];
        public double[] Servo = new double[3], Torque = new double[3];
        public double[] Position = new double[3], Velocity = new double[3], Acceleration = new double[3], Control = new double[3];
        public double[] Pwm = new double[4];
        public double[] Mag = new double[3];
        public double[] UserData = new double[UserDataChannelCount];
        public int[] Sbus = new int[10];
    }

    public class Metric
    {
        public string Axis, Grade;
        public double Overshoot, Rise, Settle, Steady, MaxError, Rmse, Iae, Ise, MaxRate, MaxServo, Saturation, Delay;
    }

    public class PerturbationEvent
    {
        public double Time;
        public double[] Angles = new double[3];

        /// <summary>
        /// Deep-copies Angles, so RunCore's sorted copies are unaffected if the caller later
        /// changes its events.
        /// </summary>
        public PerturbationEvent Clone()
        {
            return new PerturbationEvent { Time = Time, Angles = (double[])Angles.Clone() };
        }
    }

    public class GuidanceConfig
    {
        public double[] TargetPosition = new double[3];
        public double[] PositionKp = new double[3], PositionKi = new double[3], PositionKd = new double[3];
        public double[] VelocityKp = new double[3], VelocityKi = new double[3], VelocityKd = new double[3];
        public double MaxHorizontalSpeed = 8.0, MaxVerticalSpeed = 5.0;
        public double MaxHorizontalAcceleration = 6.0, MaxVerticalAcceleration = 8.0, MaxTiltDeg = 35.0;
    }

    public static class Simulator
    {
        static double Clamp(double x, double lo, double hi) { return Math.Max(lo, Math.Min(hi, x)); }
        /// <summary>
        /// Shrinks the magnitude by d and keeps the sign. For example, Deadband(3, 0.5) is 2.5 and
        /// Deadband(-0.3, 0.5) is 0.
        /// </summary>
        static double Deadband(double x, double d) { return Math.Sign(x) * Math.Max(Math.Abs(x) - d, 0.0); }

        /// <summary>
        /// The shorter overloads fill in defaults: a zero integral gain, a 0.5 deadband on each
        /// axis, a zero setpoint and no perturbation (a NaN time).
        /// </summary>
        public static List<Sample> Run(bool biased, double duration, double[] initial, double[] kp, double[] kd)
        {
            return Run(biased, duration, initial, kp, new double[3], kd, new[] { 0.5, 0.5, 0.5 });
        }

        public static List<Sample> Run(bool biased, double duration, double[] initial, double[] kp, double[] kd, double[] deadband)
        {
            return Run(biased, duration, initial, kp, new double[3], kd, deadband);
        }

        public static List<Sample> Run(bool biased, double duration, double[] initial, double[] kp, double[] ki, double[] kd, double[] deadband)
        {
            return Run(biased, duration, initial, kp, ki, kd, deadband, new double[3]);
        }

        public static List<Sample> Run(bool biased, double duration, double[] initial, double[] kp, double[] ki, double[] kd, double[] deadband, double[] setpoint)
        {
            return Run(biased, duration, initial, kp, ki, kd, deadband, setpoint, double.NaN, -1, 0.0);
        }

        public static List<Sample> Run(bool biased, double duration, double[] initial, double[] kp, double[] ki, double[] kd, double[] deadband, double[] setpoint, double perturbTime, int perturbAxis, double perturbAngle)
        {
            double[] perturbAngles = new double[3];
            // An axis outside 0 to 2 leaves every angle at zero, but an event at perturbTime is
            // still created below.
            if (perturbAxis >= 0 && perturbAxis < 3) perturbAngles[perturbAxis] = perturbAngle;
            return Run(biased, duration, initial, kp, ki, kd, deadband, setpoint, perturbTime, perturbAngles);
        }

        public static List<Sample> Run(bool biased, double duration, double[] initial, double[] kp, double[] ki, double[] kd, double[] deadband, double[] setpoint, double perturbTime, double[] perturbAngles)
        {
            List<PerturbationEvent> events = new List<PerturbationEvent>();
            // A NaN time, or a null or short angle array, means no event at all.
            if (!double.IsNaN(perturbTime) && perturbAngles != null && perturbAngles.Length >= 3)
                events.Add(new PerturbationEvent { Time = perturbTime, Angles = (double[])perturbAngles.Clone() });
            return Run(biased, duration, initial, kp, ki, kd, deadband, setpoint, events);
        }

        public static List<Sample> Run(bool biased, double duration, double[] initial, double[] kp, double[] ki, double[] kd, double[] deadband, double[] setpoint, IEnumerable<PerturbationEvent> perturbations)
        {
            return RunCore(biased, duration, initial, kp, ki, kd, deadband, setpoint, perturbations, null);
        }

        /// <summary>
        /// The yaw entry of yawSetpoint is used as given, while the roll and pitch entries are
        /// replaced each step by the guidance output.
        /// </summary>
        public static List<Sample> RunGuided(bool biased, double duration, double[] initial, double[] kp, double[] ki, double[] kd, double[] deadband, double[] yawSetpoint, IEnumerable<PerturbationEvent> perturbations, GuidanceConfig guidance)
        {
            if (guidance == null) throw new ArgumentNullException("guidance");
            return RunCore(biased, duration, initial, kp, ki, kd, deadband, yawSetpoint, perturbations, guidance);
        }

        /// <summary>
        /// initial, kp, ki and kd must each have at least three entries. A null or short deadband
        /// counts as zero, and a null or short setpoint counts as zero.
        /// </summary>
        static List<Sample> RunCore(bool biased, double duration, double[] initial, double[] kp, double[] ki, double[] kd, double[] deadband, double[] setpoint, IEnumerable<PerturbationEvent> perturbations, GuidanceConfig guidance)
        {
            double[] angle = (double[])initial.Clone(), rate = new double[3];
            double[] integral = new double[3], servo = new double[3], servoRate = new double[3], trueTorque = new double[3];
            double[] pos = new double[3], vel = new double[3], acc = new double[3];
            double[] rudder = new double[3];
            double[] guideIntegral = new double[3], guideVelIntegral = new double[3], guidePrevError = new double[3], guidePrevVelocity = new double[3];
            double[] RotorSpeed = { 24.626189406, 4.595574833, 26.866997384 };
            double mass = 48.564, g = 9.81, T0 = mass * g;
            double BodyTick = 0.5372;
            // The step count is rounded, and the loop runs from 0 to n inclusive. For example, a
            // duration of 5 gives n = 500 and 501 samples from t = 0 to 5.00.
            int n = (int)Math.Round(duration / 0.01);
            var result = new List<Sample>(n + 1);
            // Null and malformed perturbations are ignored.
            var eventList = perturbations == null ? new List<PerturbationEvent>() : perturbations.Where(x => x != null && x.Angles != null && x.Angles.Length >= 3 && !double.IsNaN(x.Time)).OrderBy(x => x.Time).Select(x => x.Clone()).ToList();
            int nextEvent = 0;
            for (int i = 0; i <= n; i++)
            {
                double t = i * 0.01;
                // Each event whose time is at or before t is added to the angle once. Events that
                // share a time add together. A negative time fires at step 0, and a time past the
                // duration never fires.
                while (nextEvent < eventList.Count && t >= eventList[nextEvent].Time)
                {
                    for (int a = 0; a < 3; a++) angle[a] += eventList[nextEvent].Angles[a];
                    nextEvent++;
                }
                double T = T0;
                // Cloned each step so that the guidance writes below never change the caller's
                // setpoint.
                double[] targetAttitude = setpoint == null || setpoint.Length < 3 ? new double[3] : (double[])setpoint.Clone();
                if (guidance != null)
                {
                    double[] accelCmd = new double[3];
                    for (int i2 = 0; i2 < 3; i2++)
                    {
                        double ePos = guidance.TargetPosition[i2] - pos[i2];
                        // The target is fixed, so the derivative of the position error is minus
                        // the velocity. Step 0 uses that value because no previous error exists
                        // yet.
                        double dEPos = i == 0 ? -vel[i2] : (ePos - guidePrevError[i2]) / 0.01;
                        double maxPosSpeed = i2 == 2 ? guidance.MaxVerticalSpeed : guidance.MaxHorizontalSpeed;
                        // The integral is first computed as a candidate and clamped to ±100. It is
                        // committed only by the anti-windup test two lines down.
                        double pIntegral = Clamp(guideIntegral[i2] + ePos * 0.01, -100.0, 100.0);
                        double posCmd = guidance.PositionKp[i2] * ePos + guidance.PositionKi[i2] * pIntegral + guidance.PositionKd[i2] * dEPos;
                        double velCmd = Clamp(posCmd, -maxPosSpeed, maxPosSpeed);
                        // 抗饱和
                        if (Math.Abs(posCmd) <= maxPosSpeed || Math.Sign(ePos) != Math.Sign(posCmd)) guideIntegral[i2] = pIntegral;
                        double eVel = velCmd - vel[i2];
                        double dEVel = i == 0 ? 0.0 : (eVel - guidePrevVelocity[i2]) / 0.01;
                        double maxAccel = i2 == 2 ? guidance.MaxVerticalAcceleration : guidance.MaxHorizontalAcceleration;
                        double vIntegral = Clamp(guideVelIntegral[i2] + eVel * 0.01, -50.0, 50.0);
                        double accel = guidance.VelocityKp[i2] * eVel + guidance.VelocityKi[i2] * vIntegral + guidance.VelocityKd[i2] * dEVel;
                        accelCmd[i2] = Clamp(accel, -maxAccel, maxAccel);
                        if (Math.Abs(accel) <= maxAccel || Math.Sign(eVel) != Math.Sign(accel)) guideVelIntegral[i2] = vIntegral;
                        // Close to the target and nearly still, both integrals bleed off by 4% and
                        // 10% per step to prevent slow drift around the target.
                        if (Math.Abs(ePos) < 0.08 && Math.Abs(vel[i2]) < 0.12)
                        {
                            guideIntegral[i2] *= 0.96;
                            guideVelIntegral[i2] *= 0.90;
                        }
                        guidePrevError[i2] = ePos;
                        guidePrevVelocity[i2] = eVel;
                    }
                    double yw = targetAttitude[2] * Math.PI / 180.0;
                    // Commanded vertical acceleration is added to gravity and floored at 1, so the
                    // divisions below never use zero or a negative value.
                    double weff = Math.Max(1.0, g + accelCmd[2]);
                    double du = (Math.Cos(yw) * accelCmd[0] + Math.Sin(yw) * accelCmd[1]) / weff;
                    double dv = (Math.Sin(yw) * accelCmd[0] - Math.Cos(yw) * accelCmd[1]) / weff;
                    // The horizontal acceleration is rotated by the yaw target into body axes.
                    // Roll comes from dv and pitch from du, each limited to MaxTiltDeg. With zero
                    // yaw, dv is -ay/weff, so a positive y command gives a negative roll.
                    targetAttitude[0] = Clamp(Math.Atan2(dv, 1.0) * 180.0 / Math.PI, -guidance.MaxTiltDeg, guidance.MaxTiltDeg);
                    targetAttitude[1] = Clamp(Math.Atan2(du, 1.0) * 180.0 / Math.PI, -guidance.MaxTiltDeg, guidance.MaxTiltDeg);
                    // Thrust is mass times the magnitude of the total demand, limited to 0.2 to 2
                    // times hover. A zero command gives exactly T0.
                    T = Clamp(mass * Math.Sqrt(accelCmd[0] * accelCmd[0] + accelCmd[1] * accelCmd[1] + weff * weff), 0.2 * T0, 2.0 * T0);
                }
                double[] ctl = new double[3];
                double[] err = new double[3], torque = new double[3];
                for (int a = 0; a < 3; a++)
                {
                    double rr = rate[a] * 180.0 / Math.PI;
                    // The error is in degrees and the derivative term uses the body rate converted
                    // to degrees per second. The controller output is limited to ±1000.
                    err[a] = Deadband(targetAttitude[a] - angle[a], deadband == null || deadband.Length < 3 ? 0.0 : deadband[a]);
                    integral[a] = Clamp(integral[a] + err[a] * 0.01, -1000.0, 1000.0);
                    ctl[a] = Clamp(kp[a] * err[a] + ki[a] * integral[a] - kd[a] * rr, -1000.0, 1000.0);
                }
                double[] prevAngle = (double[])angle.Clone();
                for (int a = 0; a < 3; a++)
                {
                    // The ±1000 output range maps linearly onto ±15 degrees of rudder, so an
                    // output of 500 asks for 7.5 degrees.
                    double physCmd = Clamp(ctl[a] / 1000.0 * 15.0, -15.0, 15.0);
                    // When biased is false, yaw gets neither a command nor a torque, so its rate
                    // decays and only perturbations move its angle.
                    if (!biased && a == 2) physCmd = 0;
                    double a0 = 0.25806451612903225;
                    // This line and the rudder line below use a0 in opposite directions, so within
                    // range the servo target reproduces the requested rudder angle. A command
                    // whose sine exceeds a0 pins the target at ±90 degrees.
                    double tgt = Math.Asin(Clamp(Math.Sin(physCmd * Math.PI / 180.0) / a0, -1.0, 1.0)) * 180.0 / Math.PI;
                    // A second-order servo stepped with semi-implicit Euler. The new rate is
                    // computed first and then used for the position, with the rate limited to ±120
                    // and the position to ±180.
                    double sa = 144.0 * (tgt - servo[a]) - 20.4 * servoRate[a];
                    servoRate[a] = Clamp(servoRate[a] + sa * 0.01, -120.0, 120.0);
                    servo[a] = Clamp(servo[a] + servoRate[a] * 0.01, -180.0, 180.0);
                    rudder[a] = Math.Asin(Clamp(a0 * Math.Sin(servo[a] * Math.PI / 180.0), -1.0, 1.0)) * 180.0 / Math.PI;
                    rudder[a] = Clamp(rudder[a], -15.0, 15.0);
                    trueTorque[a] = T * BodyTick * Math.Sin(rudder[a] * Math.PI / 180.0);
                    if (!biased && a == 2) trueTorque[a] = 0;
                    // The body rate in rad/s follows a first-order lag toward the torque divided
                    // by that axis's RotorSpeed entry. The angle is kept in degrees.
                    double da = trueTorque[a] / RotorSpeed[a] - 1.0 * rate[a];
                    rate[a] += da * 0.01;
                    angle[a] += rate[a] * 0.01 * 180.0 / Math.PI;
                }
                // Attitude is taken at the midpoint between the start and end of the step, which
                // limits the error from using a single step's angles.
                double r1 = (prevAngle[0] + angle[0]) * 0.5 * Math.PI / 180.0, r2 = (prevAngle[1] + angle[1]) * 0.5 * Math.PI / 180.0, r3 = (prevAngle[2] + angle[2]) * 0.5 * Math.PI / 180.0;
                double sinR = Math.Sin(r1), cosR = Math.Cos(r1), sinP = Math.Sin(r2), cosP = Math.Cos(r2), sinY = Math.Sin(r3), cosY = Math.Cos(r3);
                double rdu = 0.0, rdv = 0.0, rdw = 1.0;
                if (guidance != null)
                {
                    double rp = rudder[0] * Math.PI / 180.0, ry = rudder[1] * Math.PI / 180.0;
                    // Without guidance, thrust points straight along the body axis. With guidance,
                    // the roll and pitch rudders tilt it.
                    rdu = Math.Sin(ry) * Math.Cos(rp); rdv = -Math.Sin(rp); rdw = Math.Cos(ry) * Math.Cos(rp);
                }
                // These rows form a yaw-pitch-roll rotation that turns the body-frame thrust
                // direction into world axes. At zero attitude the result is (0, 0, 1).
                double ax = cosY * cosP * rdu + (cosY * sinP * sinR - sinY * cosR) * rdv + (cosY * sinP * cosR + sinY * sinR) * rdw;
                double ay = sinY * cosP * rdu + (sinY * sinP * sinR + cosY * cosR) * rdv + (sinY * sinP * cosR - cosY * sinR) * rdw;
                double az = -sinP * rdu + cosP * sinR * rdv + cosP * cosR * rdw;
                // Only z feels gravity. Without guidance and at zero attitude, the thrust T0
                // cancels gravity exactly.
                acc[0] = T * ax / mass; acc[1] = T * ay / mass; acc[2] = T * az / mass - g;
                // Position uses a constant-acceleration step taken before velocity is updated, so
                // it uses the velocity from the start of the step.
                for (int a = 0; a < 3; a++) { pos[a] += vel[a] * 0.01 + 0.5 * acc[a] * 0.01 * 0.01; vel[a] += acc[a] * 0.01; }

                var s = new Sample { T = t };
                for (int a = 0; a < 3; a++)
                {
                    // Rate is stored in deg/s. Setpoint is the attitude target used in this step,
                    // including any guidance output.
                    s.Angle[a] = angle[a]; s.Setpoint[a] = targetAttitude[a]; s.Rate[a] = rate[a] * 180.0 / Math.PI; s.Servo[a] = servo[a]; s.Torque[a] = trueTorque[a];
                    s.Position[a] = pos[a]; s.Velocity[a] = vel[a]; s.Acceleration[a] = acc[a]; s.Control[a] = ctl[a];
                }
                result.Add(s);
            }
            return result;
        }
        /// <summary>
        /// Treats the angle itself as the error, so the scores assume a zero target. An axis
        /// outside 0 to 2 throws, and the time step is taken from the first two samples.
        /// </summary>
        public static Metric Calculate(List<Sample> data, int axis, double delay)
        {
            var m = new Metric { Axis = new[] { "ROLL", "PITCH", "YAW" }[axis] };
            if (data.Count < 2) { m.Grade = "无数据"; return m; }
            double dt = data[1].T - data[0].T, ini = Math.Abs(data[0].Angle[axis]);
            double max = data.Max(x => Math.Abs(x.Angle[axis]));
            // Overshoot is the peak magnitude above the starting magnitude, as a percentage. For
            // example, a start of 10 and a peak of 12 gives 20%. A zero start gives 0.
            m.Overshoot = ini > 1e-9 ? Math.Max(0, (max - ini) / ini * 100) : 0;
            m.MaxError = max; m.Rmse = Math.Sqrt(data.Average(x => x.Angle[axis] * x.Angle[axis]));
            m.Iae = data.Sum(x => Math.Abs(x.Angle[axis])) * dt; m.Ise = data.Sum(x => x.Angle[axis] * x.Angle[axis]) * dt;
            m.MaxRate = data.Max(x => Math.Abs(x.Rate[axis])); m.MaxServo = data.Max(x => Math.Abs(x.Servo[axis]));
            // Counts the samples at or near the controller's ±1000 limit and converts that count
            // to seconds.
            m.Saturation = data.Count(x => Math.Abs(x.Control[axis]) >= 999) * dt;
            // Rise is the time of the first sample at or below 10% of the starting magnitude. It
            // is NaN if no sample reaches that level.
            int ir = data.FindIndex(x => Math.Abs(x.Angle[axis]) <= ini * .1);
            m.Rise = ir >= 0 ? data[ir].T : double.NaN;
            // The band is 2% of the start with a floor of 0.5: a start of 10 gives 0.5 and a start
            // of 40 gives 0.8. Settle is the first sample after which every later sample stays
            // inside the band.
            double band = Math.Max(.5, ini * .02); int isr = -1;
            for (int i = 0; i < data.Count; i++) { bool ok = true; for (int j = i; j < data.Count; j++) if (Math.Abs(data[j].Angle[axis]) > band) { ok = false; break; } if (ok) { isr = i; break; } }
            m.Settle = isr >= 0 ? data[isr].T : double.NaN;
            // Steady is the mean over the last tenth of the samples, with at least one sample. For
            // example, 501 samples average the final 50.
            int tail = Math.Max(1, data.Count / 10); m.Steady = data.Skip(data.Count - tail).Average(x => x.Angle[axis]);
            // The grade uses RMSE thresholds of 2 and 5. The best grade also requires a settle
            // time that is not NaN.
            m.Delay = delay; m.Grade = m.Rmse < 2 && !double.IsNaN(m.Settle) ? "良好" : m.Rmse < 5 ? "正常" : "需整定";
            return m;
        }
    }
}
