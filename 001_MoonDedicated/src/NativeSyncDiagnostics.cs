/*
 * Operator-only diagnostics, active only while a native-tests.enabled marker file exists in the
 * mod folder. RecordStroke appends the first nineteen floats of each stroke as one JSON array line
 * to native-tool-strokes.jsonl, and empties that file on the first record of the process. Tick is
 * called repeatedly and checks at most every 250 ms for a native-probe.txt command. It deletes the
 * file so each command runs once, finds the bound world through the crew instance, and dispatches
 * on the first word of the command.
 */
using System.Text.Json;

namespace MoonDedicated
{
    /// <summary>
    /// Captures serialized tool strokes and dispatches probes when
    /// the operator explicitly creates native-tests.enabled in the mod folder.
    /// No command is executed merely because a client joins a server.
    /// </summary>
    internal static partial class NativeSyncDiagnostics
    {
        static long nextPoll;
        static bool recordingStarted;
        public static unsafe void RecordStroke(nint stroke)
        {
            if (!File.Exists(Path.Combine(Cfg.ModDir, "native-tests.enabled")))
            {
                return;
            }
            // The stroke pointer is read as consecutive floats, so it must point at memory that
            // holds at least nineteen of them.
            var fields = (float*)stroke;
            var captured = new float[19];
            for (int i = 0; i < captured.Length; i++)
            {
                captured[i] = fields[i];
            }
            var path = Path.Combine(Cfg.ModDir, "native-tool-strokes.jsonl");
            // recordingStarted lasts for the process, so later records append to this session's
            // file instead of truncating it again.
            if (!recordingStarted)
            {
                File.WriteAllText(path, "");
                recordingStarted = true;
            }
            File.AppendAllText(path, JsonSerializer.Serialize(captured) + Environment.NewLine);
        }
        public static void Tick()
        {
            var now = Environment.TickCount64;
            if (now < nextPoll)
            {
                return;
            }
            // The next poll time is set before the marker check, so the file system is touched at
            // most four times a second even while probes are disabled.
            nextPoll = now + 250;
            if (!File.Exists(Path.Combine(Cfg.ModDir, "native-tests.enabled")))
            {
                return;
            }
            string file = Path.Combine(Cfg.ModDir, "native-probe.txt");
            if (!File.Exists(file))
            {
                return;
            }
            string command = File.ReadAllText(file).Trim();
            // The file is deleted before the command runs, so a command that throws or finds no
            // bound world is not retried.
            File.Delete(file);
            var cr = Il2.Invoke(Game.M_CrewInstance);
            var w = cr == 0 ? 0 : Il2.GetRef(cr, Game.F_CrewBound);
            if (w == 0)
            {
                Log.Warn("Native sync probe needs a bound world");
                return;
            }
            // Only the first space splits, so "dump my capture" passes "my capture" as the label;
            // without an argument the default label is used.
            var parts = command.Split(' ', 2);
            if (parts[0] == "entities")
            {
                Entities(w, parts.Length == 2 ? parts[1] : "entities");
            }
            if (parts[0] == "dump")
            {
                Dump(w, parts.Length == 2 ? parts[1] : "capture");
            }
            if (parts[0] == "stroke")
            {
                Stroke(w);
            }
            if (parts[0] == "repair-check")
            {
                RepairCheck(w);
            }
            // leave acts only in client role, where it calls the session's ReturnToMenu.
            if (parts[0] == "leave" && Cfg.Role == Role.Client)
            {
                Il2.Invoke(Il2.Method(Game.KSession, "ReturnToMenu", 0));
            }
        }

        /// <summary>
        /// Small value type with component-wise addition and scalar multiplication.
        /// </summary>
        private struct Vector
        {
            public float X;
            public float Y;
            public float Z;
            public Vector(float x, float y, float z)
            {
                X = x;
                Y = y;
                Z = z;
            }
            public static Vector operator +(Vector a, Vector b)
            {
                return new Vector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            }
            public static Vector operator *(Vector a, float scale)
            {
                return new Vector(a.X * scale, a.Y * scale, a.Z * scale);
            }
        }
    }
}
