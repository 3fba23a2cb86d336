/*
 * Prepares the MIDI and audio inputs for a performance package, then checks and locates what the
 * packaging step produces. The MIDI path is layered: ReadMidiChunks splits a file into its header
 * and raw track bodies, the track helpers find or replace the track-name event and rewrite note
 * numbers in place, and NormalizeVenueTracksForHoneycomb renames the camera and lighting tracks
 * and reassembles the file. Alongside, the WAV length drives the timing of a perf_override.q
 * band-loop script, and a song.ini and a one-second silent WAV can be written. Afterwards the
 * packaging output text and the override file are validated, the built song PAK is found by its
 * dlc number, and extracted STFS names are checked against a 40-byte limit. Log text is passed by
 * ref and only appended to, and SetPerformanceImportStage is the only member that touches the
 * form's controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GHWoRLauncherNative
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Prefers notes.mid directly in the project root. Next it takes the first notes.mid found
        /// anywhere below the root, matched case-insensitively. Otherwise it takes the .mid file
        /// whose full path string is shortest, and it throws FileNotFoundException only when no
        /// .mid file exists at all.
        /// </summary>
        private static string FindPerformanceMidi(string projectRoot)
        {
            string direct = Path.Combine(projectRoot, "notes.mid");
            if (File.Exists(direct)) return direct;

            string[] midis = Directory.GetFiles(projectRoot, "*.mid", SearchOption.AllDirectories);
            string named = midis.FirstOrDefault(x => string.Equals(Path.GetFileName(x), "notes.mid", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(named)) return named;
            // This check comes after the name lookup because FirstOrDefault on an empty array
            // yields null, which simply falls through to here.
            if (midis.Length == 0) throw new FileNotFoundException("Onyx project has no MIDI that Honeycomb can author.");
            return midis.OrderBy(x => x.Length).First();
        }

        /// <summary>
        /// Searches recursively and picks the most recently written everything.wav. When two write
        /// times are equal, the larger file wins.
        /// </summary>
        private static string FindEverythingWav(string projectRoot)
        {
            string[] candidates = Directory.GetFiles(projectRoot, "everything.wav", SearchOption.AllDirectories);
            if (candidates.Length == 0) throw new FileNotFoundException("The baseline Onyx build did not create plan/everything.wav for Honeycomb.");
            return candidates
                .OrderByDescending(x => File.GetLastWriteTimeUtc(x))
                .ThenByDescending(x => new FileInfo(x).Length)
                .First();
        }

        /// <summary>
        /// Decodes a MIDI variable-length quantity: each byte gives 7 bits, most significant first,
        /// and a set high bit means another byte follows. For example, bytes 0x81 0x00 give (1
        /// &lt;&lt; 7) | 0 = 128 and advance pos by 2. It reads at most four bytes (28 bits), so
        /// running off the end or a fourth byte with the continuation bit set throws.
        /// </summary>
        private static int ReadMidiVlq(byte[] data, ref int pos)
        {
            int value = 0;
            int count = 0;
            while (pos < data.Length && count < 4)
            {
                byte current = data[pos++];
                value = (value << 7) | (current & 0x7F);
                count++;
                if ((current & 0x80) == 0) return value;
            }
            throw new InvalidDataException("Invalid MIDI variable-length value.");
        }

        /// <summary>
        /// Encodes the inverse of ReadMidiVlq, with negatives clamped to 0. The first loop stacks
        /// 7-bit groups into buffer so the most significant group ends up in the low byte, and
        /// every group except the last carries 0x80. The second loop then emits low bytes until it
        /// reaches one without 0x80. Example: 128 gives buffer 0x81 after the first loop, which is
        /// emitted as 0x81 0x00.
        /// </summary>
        private static byte[] WriteMidiVlq(int value)
        {
            if (value < 0) value = 0;
            int buffer = value & 0x7F;
            while ((value >>= 7) > 0)
            {
                buffer <<= 8;
                buffer |= (value & 0x7F) | 0x80;
            }
            List<byte> bytes = new List<byte>();
            while (true)
            {
                bytes.Add((byte)(buffer & 0xFF));
                if ((buffer & 0x80) == 0) break;
                buffer >>= 8;
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Reads four bytes as a big-endian integer with no bounds check, so callers must guarantee
        /// pos + 3 is inside data. Values of 2^31 or more come out negative, which the chunk-length
        /// checks reject.
        /// </summary>
        private static int ReadBe32(byte[] data, int pos)
        {
            return (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
        }

        /// <summary>
        /// Appends the value most significant byte first, the order used by MIDI chunk length
        /// fields.
        /// </summary>
        private static void WriteBe32(List<byte> output, int value)
        {
            output.Add((byte)((value >> 24) & 0xFF));
            output.Add((byte)((value >> 16) & 0xFF));
            output.Add((byte)((value >> 8) & 0xFF));
            output.Add((byte)(value & 0xFF));
        }

        /// <summary>
        /// Scans raw bytes for the first FF 03 pair (track-name meta event) whose VLQ length fits
        /// inside the track, and decodes that text as ASCII. The pair is matched at any byte
        /// offset, not only at event boundaries. Returns an empty string when nothing qualifies.
        /// </summary>
        private static string FindMidiTrackName(byte[] track)
        {
            for (int i = 0; i + 3 < track.Length; i++)
            {
                if (track[i] != 0xFF || track[i + 1] != 0x03) continue;
                int textPos = i + 2;
                int length;
                // A bad length after a candidate FF 03 is not fatal; the scan moves on to the next
                // offset.
                try { length = ReadMidiVlq(track, ref textPos); }
                catch { continue; }
                if (length >= 0 && textPos + length <= track.Length)
                    return Encoding.ASCII.GetString(track, textPos, length);
            }
            return "";
        }

        /// <summary>
        /// Uses the same matching rule as FindMidiTrackName. It splices the track into four parts:
        /// bytes up to and including FF 03, a freshly encoded length, the new ASCII name, and
        /// everything after the old text. The track length changes by the size difference, which is
        /// harmless because NormalizeVenueTracksForHoneycomb rewrites each chunk length from the
        /// array length. If no name event is found, the same array is returned unchanged.
        /// </summary>
        private static byte[] ReplaceMidiTrackName(byte[] track, string newName)
        {
            for (int i = 0; i + 3 < track.Length; i++)
            {
                if (track[i] != 0xFF || track[i + 1] != 0x03) continue;
                int textPos = i + 2;
                int length;
                try { length = ReadMidiVlq(track, ref textPos); }
                catch { continue; }
                if (length < 0 || textPos + length > track.Length) continue;

                byte[] nameBytes = Encoding.ASCII.GetBytes(newName);
                byte[] lengthBytes = WriteMidiVlq(nameBytes.Length);
                List<byte> rebuilt = new List<byte>(track.Length + nameBytes.Length - length + 4);
                rebuilt.AddRange(track.Take(i + 2));
                rebuilt.AddRange(lengthBytes);
                rebuilt.AddRange(nameBytes);
                rebuilt.AddRange(track.Skip(textPos + length));
                return rebuilt.ToArray();
            }
            return track;
        }

        /// <summary>
        /// Walks the track's events on a copy, reading a delta time and then a status byte. Each
        /// note-on with velocity above zero takes the next entry of safeCycle in order of
        /// occurrence, whatever its original pitch or channel. The matching note-off gets the same
        /// value through a FIFO queue per original note number, so overlapping notes of one pitch
        /// pair first-in, first-out. Only note-number bytes are overwritten, so the byte length and
        /// every offset stay the same.
        /// </summary>
        private static byte[] RemapCameraTrackToSafeWoRCycle(byte[] track, out int cameraNoteOns, out int remappedEvents, out string originalRange)
        {
            byte[] result = (byte[])track.Clone();
            byte[] safeCycle = new byte[] { 10, 18, 23, 15, 43, 11, 19, 24, 16, 30 };
            Dictionary<int, Queue<byte>> openNotes = new Dictionary<int, Queue<byte>>();
            int pos = 0;
            int runningStatus = 0;
            // Sentinels: highestNote stays -1 unless at least one note-on is seen, which selects
            // the placeholder text at the end.
            int lowestNote = 128;
            int highestNote = -1;
            cameraNoteOns = 0;
            remappedEvents = 0;

            while (pos < result.Length)
            {
                // The delta time itself is not needed. A truncated or malformed delta ends the
                // walk, keeping the notes remapped so far.
                try { ReadMidiVlq(result, ref pos); }
                catch { break; }
                if (pos >= result.Length) break;

                int status = result[pos];
                if (status >= 0x80)
                {
                    pos++;
                    // Only channel messages (below 0xF0) become running status. Sysex and meta
                    // clear it, so a data byte following them stops the walk at the check below.
                    runningStatus = status < 0xF0 ? status : 0;
                }
                else
                {
                    if (runningStatus == 0) break;
                    status = runningStatus;
                }

                // Sysex events are a VLQ length followed by a payload, and the payload is skipped
                // whole.
                if (status == 0xF0 || status == 0xF7)
                {
                    int sysexLength;
                    try { sysexLength = ReadMidiVlq(result, ref pos); }
                    catch { break; }
                    if (sysexLength < 0 || pos + sysexLength > result.Length) break;
                    pos += sysexLength;
                    continue;
                }

                // Meta events are a type byte, a VLQ length and a payload, and all of it is
                // skipped.
                if (status == 0xFF)
                {
                    if (pos >= result.Length) break;
                    pos++;
                    int metaLength;
                    try { metaLength = ReadMidiVlq(result, ref pos); }
                    catch { break; }
                    if (metaLength < 0 || pos + metaLength > result.Length) break;
                    pos += metaLength;
                    continue;
                }

                int kind = status & 0xF0;
                // Program change (0xC0) and channel pressure (0xD0) have one data byte, and every
                // other channel message has two. For example, status 0x93 gives kind 0x90 and two
                // bytes.
                int dataLength = (kind == 0xC0 || kind == 0xD0) ? 1 : 2;
                if (pos + dataLength > result.Length) break;

                // For note events the first data byte is the note number. Other kinds also read
                // it, but only note-on and note-off write it back.
                int notePos = pos;
                int note = result[pos];
                int velocity = dataLength <= 1 ? 0 : result[pos + 1];

                if (kind == 0x90 && velocity > 0)
                {
                    byte mapped = safeCycle[cameraNoteOns % safeCycle.Length];
                    cameraNoteOns++;
                    lowestNote = Math.Min(lowestNote, note);
                    highestNote = Math.Max(highestNote, note);
                    Queue<byte> queue;
                    if (!openNotes.TryGetValue(note, out queue))
                    {
                        queue = new Queue<byte>();
                        openNotes[note] = queue;
                    }
                    queue.Enqueue(mapped);
                    // Counts only bytes that actually change, so a note already equal to its cycle
                    // slot adds nothing to remappedEvents.
                    if (result[notePos] != mapped) remappedEvents++;
                    result[notePos] = mapped;
                }
                else if (kind == 0x80 || (kind == 0x90 && velocity == 0))
                {
                    Queue<byte> queue;
                    // A note-off with no open note falls back to the slot for its own pitch. For
                    // example, note 60 gives 60 % 10 = 0, which is 10.
                    byte mapped = !openNotes.TryGetValue(note, out queue) || queue.Count <= 0
                        ? safeCycle[note % safeCycle.Length]
                        : queue.Dequeue();
                    if (result[notePos] != mapped) remappedEvents++;
                    result[notePos] = mapped;
                }
                pos += dataLength;
            }

            // The range uses the note numbers from before the remap, for example "36..52".
            originalRange = highestNote >= 0
                ? lowestNote.ToString(CultureInfo.InvariantCulture) + ".." + highestNote.ToString(CultureInfo.InvariantCulture)
                : "(no camera note-on events)";
            return result;
        }

        /// <summary>
        /// Requires the "MThd" magic and a header length of at least 6, which is why the minimum
        /// file size is 14 bytes (the 8-byte id and length plus 6). headerChunk keeps the id and
        /// length prefix. Each returned track body has its prefix stripped. Non-MTrk chunks are
        /// skipped, a trailing remainder shorter than 8 bytes is ignored, and a file with no MTrk
        /// chunk throws.
        /// </summary>
        private static List<byte[]> ReadMidiChunks(byte[] midi, out byte[] headerChunk)
        {
            headerChunk = null;
            List<byte[]> tracks = new List<byte[]>();
            if (midi == null || midi.Length < 14 || Encoding.ASCII.GetString(midi, 0, 4) != "MThd")
                throw new InvalidDataException("Invalid MIDI header.");

            int headerLength = ReadBe32(midi, 4);
            int headerEnd = 8 + headerLength;
            if (headerLength < 6 || headerEnd > midi.Length)
                throw new InvalidDataException("Invalid MIDI header length.");

            headerChunk = midi.Take(headerEnd).ToArray();
            int pos = headerEnd;
            while (pos + 8 <= midi.Length)
            {
                string chunkId = Encoding.ASCII.GetString(midi, pos, 4);
                int chunkLength = ReadBe32(midi, pos + 4);
                pos += 8;
                // A length of 2^31 or more reads back negative from ReadBe32 and is rejected here
                // along with overruns.
                if (chunkLength < 0 || pos + chunkLength > midi.Length)
                    throw new InvalidDataException("Invalid MIDI chunk length.");
                byte[] chunk = midi.Skip(pos).Take(chunkLength).ToArray();
                pos += chunkLength;
                if (chunkId == "MTrk") tracks.Add(chunk);
            }
            if (tracks.Count == 0) throw new InvalidDataException("MIDI contains no track chunks.");
            return tracks;
        }

        /// <summary>
        /// Renames the first CAMERA track to CAMERAS and remaps its notes, and renames the first
        /// LIGHTING track to LIGHTSHOW. Each rename happens only when the input has no track with
        /// the target name yet. Both target names must exist afterwards, or the method throws
        /// before anything is written. The output is the original header followed by each track
        /// with a recomputed length, and a summary block is appended to logText.
        /// </summary>
        private static void NormalizeVenueTracksForHoneycomb(string sourceMidi, string outputMidi, ref string logText)
        {
            byte[] source = File.ReadAllBytes(sourceMidi);
            byte[] header;
            List<byte[]> tracks = ReadMidiChunks(source, out header);
            List<string> inputNames = tracks.Select(t => FindMidiTrackName(t)).ToList();
            // These flags are computed from the input, so an existing CAMERAS or LIGHTSHOW track
            // takes precedence and at most one track of each kind is renamed.
            bool hasCameras = inputNames.Any(x => string.Equals(x, "CAMERAS", StringComparison.OrdinalIgnoreCase));
            bool hasLightshow = inputNames.Any(x => string.Equals(x, "LIGHTSHOW", StringComparison.OrdinalIgnoreCase));
            int camerasRenamed = 0;
            int lightsRenamed = 0;
            int cameraNoteOns = 0;
            int remappedEvents = 0;
            string originalRange = "(not remapped)";

            for (int i = 0; i < tracks.Count; i++)
            {
                string name = FindMidiTrackName(tracks[i]);
                if (!hasCameras && string.Equals(name, "CAMERA", StringComparison.OrdinalIgnoreCase))
                {
                    tracks[i] = ReplaceMidiTrackName(tracks[i], "CAMERAS");
                    // The out counts come from the single renamed camera track. If an existing
                    // CAMERAS track was used instead, it is not remapped, and the log shows 0 and
                    // "(not remapped)".
                    tracks[i] = RemapCameraTrackToSafeWoRCycle(tracks[i], out cameraNoteOns, out remappedEvents, out originalRange);
                    camerasRenamed++;
                    hasCameras = true;
                }
                if (!hasLightshow && string.Equals(name, "LIGHTING", StringComparison.OrdinalIgnoreCase))
                {
                    tracks[i] = ReplaceMidiTrackName(tracks[i], "LIGHTSHOW");
                    lightsRenamed++;
                    hasLightshow = true;
                }
            }

            List<string> outputNames = tracks.Select(t => FindMidiTrackName(t)).ToList();
            // These checks run before File.WriteAllBytes, so a failure leaves no output file
            // behind.
            if (!outputNames.Any(x => string.Equals(x, "CAMERAS", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Onyx venuegen did not provide CAMERA/CAMERAS data. Native Director refuses GH-Toolkit's generic camera fallback.");
            if (!outputNames.Any(x => string.Equals(x, "LIGHTSHOW", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Onyx venuegen did not provide LIGHTING/LIGHTSHOW data. Native Director refuses GH-Toolkit's generic light fallback.");

            List<byte> output = new List<byte>(source.Length + 64);
            // The header is copied unchanged. Its track count still holds because every MTrk is
            // written back, while any other chunks from the source are not.
            output.AddRange(header);
            foreach (byte[] track in tracks)
            {
                output.AddRange(Encoding.ASCII.GetBytes("MTrk"));
                WriteBe32(output, track.Length);
                output.AddRange(track);
            }
            File.WriteAllBytes(outputMidi, output.ToArray());

            logText += "=== NATIVE DIRECTOR MIDI VENUE BRIDGE ===\r\n";
            logText += "Input tracks: " + string.Join(", ", inputNames.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()) + "\r\n";
            logText += "CAMERA -> CAMERAS renamed: " + camerasRenamed.ToString(CultureInfo.InvariantCulture) + "\r\n";
            logText += "RB3 camera note-ons preserved: " + cameraNoteOns.ToString(CultureInfo.InvariantCulture) + "\r\n";
            logText += "RB3 camera note range before remap: " + originalRange + "\r\n";
            logText += "Camera note events remapped: " + remappedEvents.ToString(CultureInfo.InvariantCulture) + "\r\n";
            logText += "Safe WoR camera cycle: 10,18,23,15,43,11,19,24,16,30\r\n";
            logText += "LIGHTING -> LIGHTSHOW renamed: " + lightsRenamed.ToString(CultureInfo.InvariantCulture) + "\r\n";
            logText += "Honeycomb-visible CAMERAS: YES\r\n";
            logText += "Honeycomb-visible LIGHTSHOW: YES\r\n\r\n";
        }

        /// <summary>
        /// Walks the RIFF chunks, taking the byte rate from "fmt " and the size from "data", and
        /// returns dataBytes * 1000 / byteRate rounded. For example, 1,764,000 data bytes at
        /// 176,400 bytes per second give 10,000 ms. A missing file, a bad header, missing chunks or
        /// any exception gives 180000.
        /// </summary>
        private static int GetWavDurationMilliseconds(string wavPath)
        {
            if (!File.Exists(wavPath)) return 180000;
            try
            {
                using (FileStream stream = new FileStream(wavPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (stream.Length < 44L || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") return 180000;
                    // The RIFF size field is skipped; the walk is bounded by the actual stream
                    // length instead.
                    reader.ReadInt32();
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") return 180000;

                    int byteRate = 0;
                    long dataBytes = 0L;
                    while (stream.Position + 8L <= stream.Length)
                    {
                        string chunkId = Encoding.ASCII.GetString(reader.ReadBytes(4));
                        int chunkSize = reader.ReadInt32();
                        // A chunk claiming to run past the end stops the walk, but values already
                        // found are still used.
                        if (chunkSize < 0 || stream.Position + chunkSize > stream.Length) break;
                        long chunkStart = stream.Position;
                        if (chunkId == "fmt " && chunkSize >= 12)
                        {
                            // Skips the format tag, channel count and sample rate to reach the
                            // byte rate at offset 8 of the fmt chunk.
                            reader.ReadInt16();
                            reader.ReadInt16();
                            reader.ReadInt32();
                            byteRate = reader.ReadInt32();
                        }
                        else if (chunkId == "data")
                        {
                            dataBytes = chunkSize;
                        }
                        // Seeks from the chunk start regardless of how much was read, and adds one
                        // pad byte for odd sizes as RIFF requires.
                        stream.Position = chunkStart + chunkSize + (chunkSize & 1);
                    }
                    if (byteRate > 0 && dataBytes > 0L)
                        return (int)Math.Min(int.MaxValue, Math.Round(dataBytes * 1000.0 / byteRate));
                }
            }
            catch
            {
            }
            return 180000;
        }

        /// <summary>
        /// Emits one timed entry in the .q text form: time, scr = Band_PlayLoop and a params block.
        /// Actor and loop names are written bare, without quotes.
        /// </summary>
        private static void AppendBandPlayLoop(StringBuilder q, int time, string actor, string maleLoop, string femaleLoop)
        {
            q.AppendLine("{");
            q.AppendLine("    time = " + time.ToString(CultureInfo.InvariantCulture));
            q.AppendLine("    scr = Band_PlayLoop");
            q.AppendLine("    params = {");
            q.AppendLine("        name = " + actor);
            q.AppendLine("        male = " + maleLoop);
            q.AppendLine("        female = " + femaleLoop);
            q.AppendLine("    }");
            q.AppendLine("}");
        }

        /// <summary>
        /// Builds up to 8 groups, and each group places guitarist, bassist and vocalist loops at
        /// the same time. Groups are spaced by interval and rotate through three male/female loop
        /// pairs per role. The script is written as perf_override.q in UTF-8 without BOM, the
        /// summary is logged, and the path is returned.
        /// </summary>
        private static string WriteWoRNativePerformanceOverride(string folder, int durationMs, ref string logText)
        {
            string[,] guitarLoops = new string[,]
            {
                { "l_guit_sam_joker", "l_guit_sam_joker_f" },
                { "l_guit_sam_damnit", "l_guit_sam_damnit_f" },
                { "l_guit_tomr_lowkey", "l_guit_tomr_lowkey_f" }
            };
            string[,] bassLoops = new string[,]
            {
                { "l_guit_alexmorgan_joker", "l_guit_alexm_joker_f" },
                { "l_guit_alexmorgan_damnit", "l_guit_alexm_damnit_f" },
                { "l_guit_alexmorgan_bulls", "l_guit_alexm_bulls_f" }
            };
            string[,] vocalLoops = new string[,]
            {
                { "l_sing_oliver_joker", "l_sing_oliver_joker_f" },
                { "l_sing_tomr_lowkey", "l_sing_tomr_lowkey_f" },
                { "l_sing_rockg_damnit", "l_sing_rockg_damnit_f" }
            };

            // Durations under 30 s, including the 180000 fallback from GetWavDurationMilliseconds,
            // are treated as 180000.
            if (durationMs < 30000) durationMs = 180000;
            // The interval is a sixth of the song, clamped to 24000..42000 ms. For 240000 ms it is
            // 40000, giving groups at 0 through 200000, six in all. For 600000 ms it clamps to
            // 42000, and the cap of 8 stops the groups at 294000.
            int interval = Math.Max(24000, Math.Min(42000, durationMs / 6));
            StringBuilder script = new StringBuilder();
            int groups = 0;
            // No group starts within the last 1.5 s of the song.
            for (int time = 0; time < durationMs - 1500 && groups < 8; time += interval)
            {
                // All three roles use the same pool index, so they switch loop sets together: 0,
                // 1, 2, 0, and so on.
                int pool = groups % 3;
                AppendBandPlayLoop(script, time, "guitarist", guitarLoops[pool, 0], guitarLoops[pool, 1]);
                AppendBandPlayLoop(script, time, "bassist", bassLoops[pool, 0], bassLoops[pool, 1]);
                AppendBandPlayLoop(script, time, "vocalist", vocalLoops[pool, 0], vocalLoops[pool, 1]);
                groups++;
            }

            string overridePath = Path.Combine(folder, "perf_override.q");
            File.WriteAllText(overridePath, script.ToString(), new UTF8Encoding(false));
            logText += "=== NATIVE DIRECTOR WOR BODY LOOPS ===\r\n";
            logText += "perf_override.q: " + overridePath + "\r\n";
            logText += "Song duration guide: " + durationMs.ToString(CultureInfo.InvariantCulture) + " ms\r\n";
            logText += "Band_PlayLoop groups: " + groups.ToString(CultureInfo.InvariantCulture) + " (guitarist + bassist + vocalist)\r\n";
            logText += "Male + female WoR loop pools supplied: YES\r\n";
            logText += "Expected GH6 actor loop structs: YES\r\n\r\n";
            return overridePath;
        }

        /// <summary>
        /// Case-insensitive text checks on the packaging output: both tracks must appear as
        /// processed and neither fallback message may appear. A null output counts as empty and so
        /// fails the first check. The override file is checked only when a path is given, and it
        /// must exist with at least 128 bytes.
        /// </summary>
        private static void ValidateNativeDirectorHoneycombOutput(string output, string perfOverride)
        {
            string text = output ?? "";
            if (text.IndexOf("Processing track: CAMERAS", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidDataException("Honeycomb did not process CAMERAS. Native Director will not install a generic-camera package.");
            if (text.IndexOf("Processing track: LIGHTSHOW", StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidDataException("Honeycomb did not process LIGHTSHOW. Native Director will not install a generic-light package.");
            if (text.IndexOf("No camera track found, generating cameras", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidDataException("Honeycomb fell back to generic cameras. Package rejected by Native Director.");
            if (text.IndexOf("No lightshow track found, generating lightshow", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidDataException("Honeycomb fell back to generic lights. Package rejected by Native Director.");
            if (!string.IsNullOrEmpty(perfOverride))
            {
                if (!File.Exists(perfOverride) || new FileInfo(perfOverride).Length < 128L)
                    throw new InvalidDataException("perf_override.q was not created correctly.");
            }
        }

        /// <summary>
        /// Writes one second of silence as 8 kHz mono 16-bit PCM: 16000 bytes per second and 16000
        /// zero data bytes. The parent directory is created first, and an existing file is
        /// overwritten.
        /// </summary>
        private static void WriteSilentPerformanceWav(string path)
        {
            int blockAlign = 2;
            int byteRate = 8000 * blockAlign;
            int dataSize = byteRate;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after its own 8-byte header: 4 for "WAVE", 24
                // for the fmt chunk and 8 for the data header, plus the data (36 + 16000).
                writer.Write(36 + dataSize);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(8000);
                writer.Write(byteRate);
                writer.Write((short)blockAlign);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataSize);
                writer.Write(new byte[dataSize]);
            }
        }

        /// <summary>
        /// Shows the stage text and moves the progress bar to n from a leading "[n/9]", clamped to
        /// the bar's range. For example, "[4/9] Building" gives 4, and text without the prefix
        /// gives the minimum. Refresh and Application.DoEvents let the form repaint while the
        /// caller keeps the UI thread busy.
        /// </summary>
        private void SetPerformanceImportStage(string baseTitle, string stage)
        {
            if (conversionStatus != null) conversionStatus.Text = stage ?? "";
            if (conversionProgress != null)
            {
                int step = 0;
                Match match = Regex.Match(stage ?? "", "^\\[(\\d+)\\/9\\]");
                if (match.Success)
                    int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out step);
                if (step < conversionProgress.Minimum) step = conversionProgress.Minimum;
                if (step > conversionProgress.Maximum) step = conversionProgress.Maximum;
                conversionProgress.Value = step;
            }
            Refresh();
            Application.DoEvents();
        }

        /// <summary>
        /// Returns the value of the first line shaped like "gender: female", with optional quotes
        /// and any case, lowercased. No match or any exception while reading gives "male".
        /// </summary>
        private static string DetectVocalGender(string songYml)
        {
            try
            {
                foreach (string line in ReadUtf8Lines(songYml))
                {
                    Match match = Regex.Match((line ?? "").Trim(), "^gender\\s*:\\s*['\"]?(male|female)['\"]?\\s*$", RegexOptions.IgnoreCase);
                    if (match.Success) return match.Groups[1].Value.ToLowerInvariant();
                }
            }
            catch
            {
            }
            return "male";
        }

        /// <summary>
        /// The name token is the first 12 characters of sourceHash, or of a new 32-hex-digit GUID
        /// when the hash is blank. vocal_gender is "female" only for a case-insensitive "female"
        /// and "male" otherwise. song.ini is written in UTF-8 without BOM and overwrites any
        /// existing file.
        /// </summary>
        private static void WriteHoneycombSongIni(string folder, string sourceHash, string vocalGender)
        {
            string token = sourceHash;
            if (string.IsNullOrWhiteSpace(token)) token = Guid.NewGuid().ToString("N");
            if (token.Length > 12) token = token.Substring(0, 12);

            StringBuilder ini = new StringBuilder();
            ini.AppendLine("[song]");
            ini.AppendLine("name = GHWoR Auto Performance " + token);
            ini.AppendLine("artist = Imported RB3 Custom");
            ini.AppendLine("album = GH Metallica Launcher");
            ini.AppendLine("year = 2000");
            ini.AppendLine("genre = Rock");
            ini.AppendLine("charter = GH Metallica Launcher Performance Director");
            ini.AppendLine("vocal_gender = " + (string.Equals(vocalGender, "female", StringComparison.OrdinalIgnoreCase) ? "female" : "male"));
            ini.AppendLine("hopo_type = RB");
            ini.AppendLine("preview_start_time = 0");
            ini.AppendLine("preview_end_time = 30000");
            File.WriteAllText(Path.Combine(folder, "song.ini"), ini.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Accepts names like dlc&lt;N&gt;_song.pak with an optional leading "b" and trailing
        /// ".xen"; for example, "bdlc1234_song.pak.xen" gives 1234. N must parse as a positive int,
        /// so overflow or 0 is skipped. The pick is the best candidate, and its id is returned
        /// through dlcId.
        /// </summary>
        private static string FindHoneycombSongPak(string root, out int dlcId)
        {
            dlcId = 0;
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Honeycomb work folder was not created.");

            List<Tuple<string, int>> paks = new List<Tuple<string, int>>();
            Regex pakName = new Regex("^b?dlc([0-9]+)_song\\.pak(?:\\.xen)?$", RegexOptions.IgnoreCase);
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                Match match = pakName.Match(Path.GetFileName(file));
                int id;
                if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0)
                    paks.Add(Tuple.Create(file, id));
            }
            if (paks.Count == 0)
                throw new FileNotFoundException("Honeycomb finished but no bdlc<N>_song.pak(.xen) performance PAK was found.");

            // Descending on a bool puts true first, so .xen files win, and among them the largest
            // file.
            Tuple<string, int> best = paks
                .OrderByDescending(x => x.Item1.EndsWith(".xen", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(x => new FileInfo(x.Item1).Length)
                .First();
            dlcId = best.Item2;
            return best.Item1;
        }

        /// <summary>
        /// Looks first for the exact name bdlc&lt;id&gt;_song.pak.xen. Failing that, it takes the
        /// first file whose name contains both "dlc&lt;id&gt;" and "_song.pak", and throws if
        /// neither search finds one.
        /// </summary>
        private static string FindExtractedSongPak(string extractedRoot, int dlcId)
        {
            string exact = "bdlc" + dlcId.ToString(CultureInfo.InvariantCulture) + "_song.pak.xen";
            string[] files = Directory.GetFiles(extractedRoot, "*", SearchOption.AllDirectories);
            string found = files.FirstOrDefault(x => string.Equals(Path.GetFileName(x), exact, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(found)) return found;

            string token = "dlc" + dlcId.ToString(CultureInfo.InvariantCulture);
            found = files.FirstOrDefault(x =>
            {
                string name = Path.GetFileName(x);
                return name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0 &&
                       name.IndexOf("_song.pak", StringComparison.OrdinalIgnoreCase) >= 0;
            });
            if (string.IsNullOrWhiteSpace(found))
                throw new FileNotFoundException("The Onyx STFS extraction does not contain the expected " + exact + " file.");
            return found;
        }

        /// <summary>
        /// Every file and folder below the root, apart from the onyx-repack subtree, must have path
        /// components of at most 40 ASCII bytes, or the method throws naming the component.
        /// Encoding.ASCII counts one byte per character, so this is effectively a character limit.
        /// </summary>
        private static void ValidateStfsRepackInputNames(string extractedRoot)
        {
            if (!Directory.Exists(extractedRoot)) throw new DirectoryNotFoundException("STFS extraction folder does not exist.");

            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string rootFull = Path.GetFullPath(extractedRoot).TrimEnd(separators);
            foreach (string entry in Directory.GetFileSystemEntries(extractedRoot, "*", SearchOption.AllDirectories))
            {
                // Gives the path relative to the root by removing the root's full-path prefix and
                // any leading separators.
                string relative = Path.GetFullPath(entry).Substring(rootFull.Length).TrimStart(separators);
                if (string.IsNullOrWhiteSpace(relative)) continue;

                string normalized = relative.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                // Skips the onyx-repack folder itself and everything inside it.
                if (normalized.StartsWith("onyx-repack" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "onyx-repack", StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (string component in normalized.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int byteCount = Encoding.ASCII.GetByteCount(component);
                    if (byteCount > 40)
                        throw new InvalidDataException("STFS filename component exceeds the 40-byte Xbox limit and would corrupt the file table: '" + component + "' (" + byteCount.ToString(CultureInfo.InvariantCulture) + " bytes).");
                }
            }
        }
    }
}
