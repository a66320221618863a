/*
 * Keeps one layout's save folder up to date and reads saved layouts back. Geometry must come
 * first: it names the folder, collects the model keys the layout uses, and picks up models and the
 * frame count already on disk. Model, Known and Frame then change state in memory and mark it
 * dirty. Update writes at most every 15 seconds on a background task, and Flush waits for that
 * task and then writes once more on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace TrainArchitect
{
    public class SavedLayouts
    {
        public const int MaxFrames = 1800;
        const float WriteEvery = 15f;      // seconds between replaces of the same file
        /// <summary>
        /// Holds the latest line per model key, including keys this layout does not use; only keys
        /// found in keys are written.
        /// </summary>
        readonly Dictionary<string, string> models = new Dictionary<string, string>();
        HashSet<string> keys = new HashSet<string>();
        readonly Queue<string> frames = new Queue<string>();
        string folder;
        /// <summary>
        /// Set by Geometry and cleared by the next write, or put back when it fails, so
        /// geometry.json is written once per Geometry call.
        /// </summary>
        string geometryLine;
        // Lines already on disk from an earlier run; the frames are not rewritten
        // until the queue holds at least as many.
        int framesOnDisk;
        bool modelsDirty, framesDirty;
        float nextWrite;
        Task writing;
        // Set by a job that failed; the next write runs it on the calling thread.
        Action putBack;

        public static string Dir => Path.Combine(Application.persistentDataPath, "Layouts");

        public class Entry { public string name; public DateTime saved; }

        public static List<Entry> List()
        {
            var list = new List<Entry>();
            try
            {
                // Only folders holding geometry.json count. An entry's time is taken from
                // frames.jsonl when present, otherwise from geometry.json.
                if (Directory.Exists(Dir))
                    foreach (var d in Directory.GetDirectories(Dir))
                        if (File.Exists(Path.Combine(d, "geometry.json")))
                            list.Add(new Entry { name = Path.GetFileName(d),
                                saved = File.GetLastWriteTime(File.Exists(Path.Combine(d, "frames.jsonl"))
                                    ? Path.Combine(d, "frames.jsonl") : Path.Combine(d, "geometry.json")) });
            }
            catch (Exception e) { Debug.LogWarning("saved layouts: " + e.Message); }
            // Sorts newest first. After an error, the entries found so far are still sorted and
            // returned.
            list.Sort((a, b) => b.saved.CompareTo(a.saved));
            return list;
        }

        public static bool Has(string name)
        {
            return name != null && File.Exists(Path.Combine(Dir, Folder(name), "geometry.json"));
        }

        public static bool Load(string name, out string geometry, out string[] models, out string[] frames)
        {
            string folder = Path.Combine(Dir, Folder(name));
            geometry = null;
            // Missing models or frames files leave empty arrays. The method returns false, with a
            // null geometry, only when a read fails.
            models = frames = new string[0];
            try
            {
                geometry = File.ReadAllText(Path.Combine(folder, "geometry.json"));
                if (File.Exists(Path.Combine(folder, "models.jsonl")))
                    models = File.ReadAllLines(Path.Combine(folder, "models.jsonl"));
                if (File.Exists(Path.Combine(folder, "frames.jsonl")))
                    frames = File.ReadAllLines(Path.Combine(folder, "frames.jsonl"));
                return true;
            }
            catch (Exception e) { Debug.LogWarning("saved layout " + name + ": " + e.Message); return false; }
        }

        // A name the user typed is not a filename until it is stripped of what the
        // platform refuses, because the folder is built from it.
        public static string Folder(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            var s = new StringBuilder();
            foreach (char c in name.Trim())
                s.Append(Array.IndexOf(bad, c) >= 0 || c == '/' || c == ':' ? '_' : c);
            // A name of dots alone would be this folder or its parent.
            return s.ToString().Trim('.').Length > 0 ? s.ToString() : "layout";
        }

        // A model's key: the maker, lower-cased, and the part number together.
        public static string Key(string maker, string partNo) { return (maker ?? "").ToLowerInvariant() + ":" + partNo; }

        public void Geometry(Geometry g, string line)
        {
            folder = Path.Combine(Dir, Folder(string.IsNullOrEmpty(g.name) ? "layout" : g.name));
            geometryLine = line;
            // keys is rebuilt here, but models keeps lines from earlier layouts; those stay in
            // memory and are written only if a key matches.
            keys = new HashSet<string>();
            foreach (var b in g.buildings ?? new List<BuildingGeom>()) keys.Add(Key(b.maker, b.part_no));
            foreach (var s in g.signals ?? new List<SignalGeom>()) keys.Add(Key(s.maker, s.part_no));
            foreach (var v in g.vehicles ?? new List<VehicleModelGeom>()) keys.Add(Key(v.maker, v.part_no));
            frames.Clear();
            // Counts the earlier run's frames, so a shorter new recording does not overwrite them.
            framesOnDisk = 0;

            // Models already saved with this layout are picked up again.
            try
            {
                string file = Path.Combine(folder, "models.jsonl");
                if (File.Exists(file)) foreach (var saved in File.ReadAllLines(file)) Known(saved);
                string frameFile = Path.Combine(folder, "frames.jsonl");
                if (File.Exists(frameFile)) framesOnDisk = File.ReadAllLines(frameFile).Length;
            }
            catch (Exception) { }
            // Forces models.jsonl to be rewritten for the new key set, and nextWrite 0 makes the
            // next Update write at once.
            modelsDirty = true;
            nextWrite = 0f;
        }

        public void Model(string maker, string partNo, string line)
        {
            string key = Key(maker, partNo);
            models[key] = line;
            // A model the layout does not use is still kept, but it does not trigger a write.
            if (keys.Contains(key)) modelsDirty = true;
        }

        // Recover what a previous run of this layout left behind, without re-downloading.
        public void Known(string line)
        {
            try
            {
                var data = JObject.Parse(line)["data"];
                // Only lines whose data carries a glb are used. An existing entry is never
                // replaced, so lines already given to Model win.
                if (data?["glb"] == null) return;
                string key = Key((string)data["maker"], (string)data["part_no"]);
                if (!models.ContainsKey(key)) { models[key] = line; if (keys.Contains(key)) modelsDirty = true; }
            }
            catch (Exception) { }
        }

        public void Frame(string line)
        {
            // Frames that arrive before any Geometry call are dropped; past 1800, the oldest go
            // first.
            if (folder == null) return;
            frames.Enqueue(line);
            while (frames.Count > MaxFrames) frames.Dequeue();
            framesDirty = true;
        }

        public void Update(float now)
        {
            if (now >= nextWrite) { nextWrite = now + WriteEvery; Write(false); }
        }

        public void Flush()
        {
            // Waiting first means Write cannot skip, and this write runs on the calling thread.
            if (writing != null) writing.Wait();
            Write(true);
        }

        // A write skips while the last one is still running; what it would have
        // written stays pending for the next.
        void Write(bool now)
        {
            if (folder == null || (writing != null && !writing.IsCompleted)) return;
            putBack?.Invoke();
            putBack = null;
            // Everything the job needs is copied here on the calling thread, so the background
            // task never reads fields that Model and Frame keep changing.
            string dir = folder;
            string geo = geometryLine;
            geometryLine = null;
            List<string> m = null;
            if (modelsDirty)
            {
                modelsDirty = false;
                m = new List<string>();
                foreach (var kv in models) if (keys.Contains(kv.Key)) m.Add(kv.Value);
            }
            string[] f = null;
            if (framesDirty)
            {
                // The frames are rewritten only once the queue holds at least what is
                // already on disk, or is full.
                if (frames.Count >= framesOnDisk || frames.Count >= MaxFrames)
                {
                    framesDirty = false;
                    f = frames.ToArray();
                    framesOnDisk = 0;
                }
            }
            if (geo == null && m == null && f == null) return;

            Action job = () =>
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    if (geo != null) Replace(Path.Combine(dir, "geometry.json"), w => w.Write(geo));
                    if (m != null) Replace(Path.Combine(dir, "models.jsonl"), w => m.ForEach(w.WriteLine));
                    if (f != null) Replace(Path.Combine(dir, "frames.jsonl"), w => Array.ForEach(f, w.WriteLine));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("saving the layout: " + e.Message);
                    // What failed is pending again for the next write, unless another layout has
                    // taken the folder over since.
                    putBack = () => { if (dir == folder) { geometryLine = geometryLine ?? geo; modelsDirty |= m != null; framesDirty |= f != null; } };
                }
            };
            // Flush runs the job inline. Otherwise it runs on the thread pool, and writing lets
            // the next call see whether it has finished.
            if (now) job();
            else writing = Task.Run(job);
        }

        // Write whole and rename over the target, so a pull of the cable in the middle
        // of a write cannot leave a half-written geometry.json behind.
        static void Replace(string path, Action<StreamWriter> write)
        {
            string tmp = path + ".tmp";
            // The writer is closed before the move, so the renamed file is complete.
            using (var w = new StreamWriter(tmp)) write(w);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
