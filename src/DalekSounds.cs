/*
 * Fills two pools of Dalek cries from 16-bit PCM WAV files and builds four more clips from
 * formulas, so those four exist even with no sound files at all. Load does all the work: it
 * refills the Short and Long pools through LoadPool, which hands each file to ReadWav, and then
 * rebuilds Hum, Clank, Zap and Death through Synth. The pools and clips are public static fields,
 * read by other code once Load has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Daleks
{
    /// <summary>
    /// Les cris sont lus dans sounds/short et sounds/long (WAV PCM 16 bits) ; le bourdon, le choc,
    /// le tir et la mort sont synthétisés, pour exister toujours.
    /// </summary>
    internal static class DalekSounds
    {
        /// <summary>
        /// Load clears these before refilling them, so after each call they hold only the files
        /// readable at that moment, and they stay empty where a folder is missing.
        /// </summary>
        public static readonly List<AudioClip> Short = new List<AudioClip>(), Long = new List<AudioClip>();
        /// <summary>
        /// Null until Load runs, and replaced by new clips on every call.
        /// </summary>
        public static AudioClip Hum, Clank, Zap, Death;
        /// <summary>
        /// Sample rate of every synthesized clip; loaded files keep their own rate.
        /// </summary>
        const int Rate = 44100;
        const float Tau = 2f * Mathf.PI;

        /// <summary>
        /// Plugin.Log must already be set, because LoadPool writes its warnings there.
        /// </summary>
        public static void Load(string folder)
        {
            LoadPool(Path.Combine(folder, "short"), Short);
            LoadPool(Path.Combine(folder, "long"), Long);
            // A whole number of cycles in 1 s, so the loop has no seam.
            Hum = Synth("DalekHum", 1f, t => 0.3f * Mathf.Sin(Tau * 55f * t) + 0.15f * Mathf.Sin(Tau * 110f * t)
                                             + 0.05f * Mathf.Sin(Tau * 165f * t));
            // choc métallique : partiels inharmoniques qui s'éteignent vite
            Clank = Synth("DalekClank", 0.45f, t => Mathf.Exp(-t * 14f) * (0.5f * Mathf.Sin(Tau * 420f * t)
                                                   + 0.3f * Mathf.Sin(Tau * 1130f * t) + 0.2f * Mathf.Sin(Tau * 2290f * t)));
            // tir : descente de 1800 Hz à 300 Hz
            Zap = Synth("DalekZap", 0.5f, t => (1f - t / 0.5f) * 0.6f * Mathf.Sin(Tau * (1800f * t - 1500f * t * t)));
            // mort : grave qui tombe de 220 Hz à 40 Hz en crachotant
            Death = Synth("DalekDeath", 1.6f, t => (1f - t / 1.6f) * 0.5f * Mathf.Sin(Tau * (220f * t - 56.25f * t * t))
                                                   * (0.6f + 0.4f * Mathf.Sin(Tau * 13f * t)));
        }

        /// <summary>
        /// Samples the function at i / Rate into one mono, non-streamed clip; the length is
        /// truncated, so 0.45 s gives 19845 samples.
        /// </summary>
        static AudioClip Synth(string name, float seconds, Func<float, float> wave)
        {
            var data = new float[(int)(seconds * Rate)];
            for (int i = 0; i < data.Length; i++) data[i] = wave((float)i / Rate);
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Files are taken in order of their full path, so the order in the pool does not depend on
        /// the order the file system lists them in.
        /// </summary>
        static void LoadPool(string dir, List<AudioClip> pool)
        {
            pool.Clear();
            if (!Directory.Exists(dir)) { Plugin.Log.LogWarning($"Dossier de sons introuvable : {dir}"); return; }
            foreach (var file in Directory.GetFiles(dir, "*.wav").OrderBy(f => f))
            {
                var clip = ReadWav(file);
                if (clip != null) pool.Add(clip);
                else Plugin.Log.LogWarning($"Son ignoré (pas un WAV PCM 16 bits) : {file}");
            }
        }

        /// <summary>A 16-bit PCM WAV file as a clip; null for anything else.</summary>
        static AudioClip ReadWav(string path)
        {
            try
            {
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    string Tag() => Encoding.ASCII.GetString(r.ReadBytes(4));
                    if (Tag() != "RIFF") return null;
                    // The RIFF size field is read past and never checked.
                    r.ReadInt32();
                    if (Tag() != "WAVE") return null;
                    int channels = 0, rate = 0;
                    // Leaves only through a return, or through EndOfStreamException when the file
                    // ends with no usable data chunk.
                    while (true)
                    {
                        string id = Tag();
                        int size = r.ReadInt32();
                        if (id == "fmt ")
                        {
                            bool pcm = r.ReadInt16() == 1;
                            channels = r.ReadInt16();
                            rate = r.ReadInt32();
                            // Skips the byte rate (4 bytes) and block align (2 bytes) to reach the
                            // bits-per-sample field; only format tag 1 passes, so
                            // extensible-format headers give null.
                            r.ReadBytes(6);
                            if (!pcm || r.ReadInt16() != 16 || channels < 1) return null;
                            // Skips whatever the fmt chunk holds beyond the 16 bytes read, such as
                            // the extra bytes of an 18-byte fmt chunk.
                            r.ReadBytes(size - 16);
                        }
                        else if (id == "data" && rate > 0)
                        {
                            // A data chunk that comes before fmt falls to the last branch, because
                            // rate is still 0. Samples stay interleaved: 4000 bytes of stereo give
                            // 2000 floats and 1000 frames.
                            var data = new float[size / 2];
                            // Dividing by 32768 maps −32768…32767 onto [−1, 1).
                            for (int i = 0; i < data.Length; i++) data[i] = r.ReadInt16() / 32768f;
                            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Length / channels, channels, rate, false);
                            clip.SetData(data, 0);
                            return clip;
                        }
                        else r.ReadBytes(size + (size & 1));
                    }
                }
            }
            catch (EndOfStreamException) { return null; }
        }
    }
}
