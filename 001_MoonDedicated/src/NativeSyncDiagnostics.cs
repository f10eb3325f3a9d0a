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

        static string OutputPath(string label)
            => Path.Combine(Cfg.ModDir, "native-"
                + string.Concat(label.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_')) + ".txt");

        /// <summary>
        /// Appends one JSON line to native-captures.jsonl with the world's progress and the crew's
        /// stroke buffers, so a leave can show whether they drained to zero.
        /// </summary>
        public static void Capture(nint world, string label)
        {
            if (!File.Exists(Path.Combine(Cfg.ModDir, "native-tests.enabled"))) return;
            var crew = Il2.Invoke(Game.M_CrewInstance);
            int Count(string field)
                => NativeCleaningChecks.Count(crew == 0 ? 0 : Il2.GetRef(crew, Il2.Field(Game.KCrew, field)));
            var line = JsonSerializer.Serialize(new
            {
                label,
                world = world != 0,
                progress = world == 0 ? 0 : Il2.GetField<int>(world, Game.F_WorldProgress),
                pending_strokes = Count("pendingStrokes"),
                outbox = Count("outbox")
            });
            File.AppendAllText(Path.Combine(Cfg.ModDir, "native-captures.jsonl"),
                line + Environment.NewLine);
        }

        /// <summary>
        /// Lists the world's fields with their types, offsets and raw values.
        /// </summary>
        static void Entities(nint world, string label)
        {
            var lines = Il2.Fields(Il2.ClassOf(world)).Where(f => (Il2.FieldFlags(f) & 0x10) == 0)
                .Select(f => Il2.FieldType(f) + " " + Il2.FieldName(f) + " @" + Il2.FieldOffset(f)
                    + " = 0x" + Il2.GetField<long>(world, f).ToString("x"));
            var path = OutputPath(label);
            File.WriteAllLines(path, lines);
            Log.Info("native probe: entities written to " + path);
        }

        static void Dump(nint world, string label)
        {
            Capture(world, label);
            var chunk = Il2.GetRef(world, Il2.Field(Game.KWorld, "dustChunk"));
            var pages = chunk == 0 ? 0 : Il2.GetRef(chunk, Il2.Field(Il2.ClassOf(chunk), "pages"));
            int count = NativeCleaningChecks.Count(pages);
            var text = new System.Text.StringBuilder("dust pages: " + count + Environment.NewLine);
            for (int i = 0; i < count; i++)
            {
                var page = NativeCleaningChecks.Item(pages, i);
                var data = NativeCleaningChecks.Bytes(Il2.GetRef(page,
                    Il2.Field(Il2.ClassOf(page), "data")));
                text.AppendLine("page " + i + ": " + data.Length + " bytes, sha256 "
                    + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)));
            }
            var path = OutputPath(label);
            File.WriteAllText(path, text.ToString());
            Log.Info("native probe: dump written to " + path);
        }

        /// <summary>
        /// Hands the crew one straight test stroke (start, end, direction, width, depth and padding,
        /// nineteen floats) through the game's OnStroke, which records and flushes it like any other.
        /// </summary>
        static unsafe void Stroke(nint world)
        {
            var crew = Il2.Invoke(Game.M_CrewInstance);
            var start = new Vector(1, 0, 1);
            var direction = new Vector(1, 0, 0);
            var end = start + direction * 2;
            var stroke = stackalloc float[19];
            float[] values = [start.X, start.Y, start.Z, end.X, end.Y, end.Z,
                direction.X, direction.Y, direction.Z, 0.5f, 0.1f];
            for (int i = 0; i < values.Length; i++) stroke[i] = values[i];
            nint pointer = (nint)stroke;
            bool ok = Il2.TryInvoke(Il2.Method(Game.KCrew, "OnStroke", 1), crew, out _, (nint)(&pointer));
            Log.Info("native probe: stroke " + (ok ? "sent" : "failed: " + Il2.LastError));
        }

        /// <summary>
        /// Applies a known page through CleanDownTo and checks that it lands unpolished.
        /// </summary>
        static unsafe void RepairCheck(nint world)
        {
            var chunk = Il2.GetRef(world, Il2.Field(Game.KWorld, "dustChunk"));
            var page = Enumerable.Range(0, 64).Select(i => (byte)(i * 3)).ToArray();
            var bytes = NativeCleaningChecks.Array(page);
            int key = 0;
            bool ok = Il2.TryInvoke(Il2.Method(Game.KWorld, "CleanDownTo", 3), world, out _,
                chunk, (nint)(&key), bytes);
            var pages = chunk == 0 ? 0 : Il2.GetRef(chunk, Il2.Field(Il2.ClassOf(chunk), "pages"));
            var first = pages == 0 ? 0 : NativeCleaningChecks.Item(pages, 0);
            var applied = first == 0 ? []
                : NativeCleaningChecks.Bytes(Il2.GetRef(first, Il2.Field(Il2.ClassOf(first), "data")));
            bool same = ok && applied.AsSpan().StartsWith(page);
            var message = "native probe: repair-check "
                + (same ? "passed" : "failed" + (ok ? ": page changed" : ": " + Il2.LastError));
            if (same) Log.Info(message); else Log.Warn(message);
        }
    }
}
