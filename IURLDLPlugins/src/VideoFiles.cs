/*
 * Manages the part files of one download in an output directory and turns them into a finished
 * file. Parts are named from partFileFormat with the video id and part number, written by
 * WriteVideoPart and optionally decrypted in place by DecryptVideoPart. They are then joined by
 * byte concatenation in part-number order or through an ffmpeg concat list, and DoConcat can remux
 * the result to MP4 with metadata set through SetMetadata. RemoveTempFiles deletes parts and
 * concat lists after a successful join or on Cancel, and removes the directory only if the
 * constructor created it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;

namespace IURLDLPlugins
{
    public class VideoFiles
    {
        public enum MetadataFields
        {
            TITLE, COMMENTS, DISTRIBUTOR, KEYWORDS, YEAR, CONTENTID, PRODUCER, SUBTITLE, LANGUAGE, CHAPTERS
        }

        private IJobUIEntry mainForm;
        private string outputDir;
        private string outputFile;
        private Dictionary<MetadataFields, string> metadata;
        private string hostPlugin;
        private string videoId;
        /// <summary>
        /// Used by the ffmpeg concat lists and the subtitle probe; the byte concatenation finds
        /// parts by wildcard instead.
        /// </summary>
        private int numParts;
        /// <summary>
        /// Video part name: id "abc" and part 3 give "abc_part3.ts".
        /// </summary>
        private const string DownloadedVideoFilePartFormat = "{0}_part{1}.ts";
        /// <summary>
        /// Doubled braces survive the first Format call: output "song.m4a" gives "{0}_part{1}.m4a",
        /// then "abc_part3.m4a".
        /// </summary>
        private const string DownloadedAudioFilePartFormat = "{{0}}_part{{1}}{0}";
        /// <summary>
        /// Lets RemoveTempFiles remove only a directory this instance made.
        /// </summary>
        private bool createdDir;
        /// <summary>
        /// Two-placeholder pattern; formatting it with "*" as the part number gives the wildcard
        /// used in directory searches.
        /// </summary>
        private string partFileFormat;

        /// <summary>
        /// The directory is created here, before any part is written, and the output extension
        /// fixes the part naming for the object's lifetime.
        /// </summary>
        public VideoFiles(IJobUIEntry dlg, string vidId, string outDir, string outFile, int inNumParts, string pluginName)
        {
            mainForm = dlg;
            videoId = vidId;
            outputFile = outFile;
            outputDir = outDir;
            numParts = inNumParts;
            hostPlugin = pluginName;
            metadata = null;
            createdDir = false;
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
                createdDir = true;
            }
            if (IsAudioFile())
                partFileFormat = string.Format(DownloadedAudioFilePartFormat, Path.GetExtension(outFile));
            else
                partFileFormat = DownloadedVideoFilePartFormat;
        }

        /// <summary>
        /// A part counts as present only when non-empty; any exception while checking gives false.
        /// </summary>
        public bool DoesFileExist(int partNum)
        {
            string newFile = GetLocalPartFileName(partNum);
            bool retVal = false;
            try
            {
                FileInfo info = new FileInfo(Common.LongifyPathIfNecessary(newFile));
                retVal = info.Exists && info.Length > 0;
            }
            catch (Exception)
            {
            }
            return retVal;
        }

        public void DeletePart(int partNum)
        {
            string newFile = GetLocalPartFileName(partNum);
            Common.DeleteFileLoop(newFile);
        }

        // This keeps the progress up to date while the source file is being wrestled
        // with
        public void TickProgress()
        {
            mainForm.TickProgress();
        }

        /// <summary>
        /// The buffer holds the whole part when its length is known and under 20 MiB, otherwise 16
        /// MiB. Each buffer is filled completely before one write, so writes are full buffers
        /// except the last. Example: length 20 MiB gets a 16 MiB buffer; the first fill writes 16
        /// MiB, the second read hits end of stream after 4 MiB, and the total matches.
        /// </summary>
        public void WriteVideoPart(Stream urlData, int partNum, WaitHandle cancelEv, ulong length)
        {
            string newFile = GetLocalPartFileName(partNum);
            newFile = Common.LongifyPathIfNecessary(newFile);
            int bufferSize = length < 20 * 1024 * 1024 && length > 0 ? (int)length : 16 * 1024 * 1024;
            byte[] streamBuffer = new byte[bufferSize];
            UInt64 totalCopiedBytes = 0;
            // FileMode.Create truncates an earlier part of the same name; FileShare.Delete lets
            // the file be deleted while still open.
            using (FileStream fd = new FileStream(newFile, FileMode.Create, FileAccess.Write, FileShare.Delete, 65536))
            {
                int readDataLen = 0;
                int didRead = 1;
                // Length 0 means unknown, so the loop runs until the stream returns 0.
                UInt64 totalFileSize = length > 0 ? length : UInt64.MaxValue;
                try
                {
                    while (totalCopiedBytes < totalFileSize && didRead != 0)
                    {
                        int offset = 0;
                        int remaining = bufferSize;
                        do
                        {
                            didRead = urlData.Read(streamBuffer, offset, remaining);
                            if (didRead == 0)
                                break;
                            // Cancellation is checked only every 100th successful read; on cancel
                            // the part is deleted and the method returns without throwing or
                            // ticking progress.
                            if (++readDataLen % 100 == 0 && cancelEv.WaitOne(0))
                            {
                                fd.Close();
                                Common.DeleteFileLoop(newFile);
                                return;
                            }
                            offset += didRead;
                            remaining -= didRead;
                        }
                        while (remaining > 0);
                        if (offset > 0)
                            fd.Write(streamBuffer, 0, offset);
                        totalCopiedBytes += (UInt64)offset;
                    }
                }
                catch (Exception e)
                {
                    var msg = Common.FormatException(string.Format("reading/writing part {0} of {1}", partNum, videoId), e);
                    Trace.WriteLine(string.Format("{0}: {1}", this.hostPlugin, msg));
                    throw;
                }
            } /* using fd */

            // Checked after the file is closed, so a short stream raises an exception instead of
            // ticking progress.
            if (length > 0 && length != totalCopiedBytes)
                throw new OperationCanceledException(string.Format("File truncation! Only downloaded {0} of {1} bytes", totalCopiedBytes, length));
            TickProgress();
        }

        /// <summary>
        /// Decrypts into a temporary file and then swaps it over the part, so the part keeps its
        /// name. The caller sets the key and IV on aes, and CreateDecryptor uses them. Decryption
        /// gets up to 10 tries 500 ms apart and the replace up to 10 tries 100 ms apart, rethrowing
        /// the last failure.
        /// </summary>
        public void DecryptVideoPart(int partNum, RijndaelManaged aes)
        {
            string inputFile = GetLocalPartFileName(partNum);
            inputFile = Common.LongifyPathIfNecessary(inputFile);
            // Random names contain no underscore, so the "_part" wildcard searches never pick up
            // this temporary file.
            string tempOutputFile = Path.Combine(outputDir, Path.GetRandomFileName());
            tempOutputFile = Common.LongifyPathIfNecessary(tempOutputFile);
            int attempt = 0;
            for ( ; attempt < 10; ++attempt)
            {
                try
                {
                    using (FileStream fileData = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
                    {
                        using (var cry = new CryptoStream(fileData, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (var outFile = new FileStream(tempOutputFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 65536, FileOptions.SequentialScan))
                            {
                                cry.CopyTo(outFile);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    var msg = Common.FormatException(string.Format("decrypting part {0} of video {1}", partNum, videoId), e);
                    Trace.WriteLine(string.Format("{0}: {1}", this.hostPlugin, msg));
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
            if (attempt == 10)
            {
                Common.DeleteFileLoop(tempOutputFile);
                throw new System.Exception("Couldn't decrypt successfully");
            }
            uint replAttempt = 0;
            for ( ; ; )
            {
                try
                {
                    Common.ReplaceFile(tempOutputFile, inputFile, null, true);
                }
                catch (Exception se)
                {
                    Trace.WriteLine(string.Format("{0}: Caught exception from ReplaceFile{2}{1}", hostPlugin, se.Message, Environment.NewLine));
                    ++replAttempt;
                    Thread.Sleep(100);
                    if (replAttempt == 10)
                        throw;
                    continue;
                }
                break;
            }
        }

        /// <remarks>
        /// Use this to verify that no one has tried to re-name this DLL.
        /// </remarks>
        [System.Diagnostics.Conditional("LITE_VER")]
        private static void CheckArray(System.String[] array)
        {
            bool isLetMeAtItDotNET = false;
            Assembly asmEntry = Assembly.GetEntryAssembly();
            Assembly asmDl = Assembly.GetExecutingAssembly();
            Uri uriEntry = new Uri(asmEntry.Location);
            Uri uriDl = new Uri(asmDl.Location);
            string entryName = Path.GetDirectoryName(uriEntry.LocalPath);
            string dlDir = Path.GetDirectoryName(uriDl.LocalPath);
            if (dlDir == entryName) //either the PlugIns directory, or a debug directory
            {
                isLetMeAtItDotNET = asmEntry.FullName.Split(',')[0].Equals("letmeatit", StringComparison.OrdinalIgnoreCase) &&
                    Environment.GetEnvironmentVariable("UIArgs") != null &&
                    AppDomain.CurrentDomain.GetData("DLs") != null;
            }

            if (!isLetMeAtItDotNET)
            {
                Trace.WriteLine("VideoFiles: Checked for incomplete videos");
                var randomGenerator = new Random();
                for (int i = array.Length; i > 1;)
                {
                    var swap = randomGenerator.Next(i);
                    var tmp = array[--i];
                    array[i] = array[swap];
                    array[swap] = tmp;
                }
            }
        }

        /// <summary>
        /// Orders paths by the number after "part", numerically rather than by text, so
        /// "abc_part9.ts" sorts before "abc_part10.ts" (9 - 10 is negative).
        /// </summary>
        private class LogicalComparer : System.Collections.Generic.IComparer<string>
        {
            private System.Text.RegularExpressions.Regex partNumReg;
            int stringStartPoint;

            public LogicalComparer(int startPoint)
            {
                partNumReg = new System.Text.RegularExpressions.Regex("part([0-9]+)");
                // The search starts past the directory prefix, so "part" plus digits inside the
                // directory path is not read as a part number.
                stringStartPoint = startPoint;
            }

            public int Compare(string x, string y)
            {
                var mx = partNumReg.Match(x, stringStartPoint);
                var my = partNumReg.Match(y, stringStartPoint);

                // A path without a part number sorts after one that has it.
                if (!mx.Success || !my.Success)
                {
                    if (!mx.Success)
                        return 1;
                    return -1;
                }
                int numX = 0;
                int numY = 0;
                int.TryParse(mx.Groups[1].Value, out numX);
                int.TryParse(my.Groups[1].Value, out numY);
                return numX - numY;
            }
        }

        /// <summary>
        /// Parts are found by wildcard rather than numParts, so every matching part on disk is
        /// joined, in part-number order.
        /// </summary>
        private void DoTSConcat(string fullTsFile)
        {
            string[] files = Directory.GetFiles(outputDir, string.Format(partFileFormat, videoId, "*"));
            Array.Sort<string>(files, new LogicalComparer(outputDir.Length));
            using (FileStream fdOut = new FileStream(fullTsFile, FileMode.Create, FileAccess.Write))
            {
                foreach (string file in files)
                {
                    long startPos = fdOut.Position;
                    for (int attempt = 0; attempt < 3; ++attempt)
                    {
                        using (FileStream fdIn = new FileStream(Common.LongifyPathIfNecessary(file), FileMode.Open, FileAccess.Read))
                        {
                            try
                            {
                                fdIn.CopyTo(fdOut);
                                break;
                            }
                            catch (Exception x)
                            {
                                var msg = Common.FormatException(string.Format("doing ts concat for {0}", videoId), x);
                                Trace.WriteLine(string.Format("{0}: {1}", this.hostPlugin, msg));
                                if (attempt == 2)
                                    throw;
                                else
                                {
                                    // Rewinding to where this part began makes the retry overwrite
                                    // the partial copy.
                                    fdOut.Position = startPos;
                                    Thread.Sleep(500);
                                    continue;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Static so AddMetadataToFile can use it without an instance; returns true only on exit
        /// code 0. With notifyFail, a failure writes a join_ command script and appends ffmpeg's
        /// error output to a readme_ file in outputDir, then reports the readme through mainForm;
        /// without it mainForm is not touched, so it may be null.
        /// </summary>
        private static bool RunFFMPEG(string commandLine, string operation, string outputDir, string videoId, IJobUIEntry mainForm, bool notifyFail)
        {
            bool retVal = false;
            
            // If FFMPEG is unset, ExpandEnvironmentVariables leaves the text unchanged; the quotes
            // keep a path with spaces as one program name.
            string ffmpegPath = Environment.ExpandEnvironmentVariables("\"%FFMPEG%\"");
            if (Common.DetermineOS() != Common.OS.Win)
                ffmpegPath = Environment.ExpandEnvironmentVariables("%FFMPEG%"); //don't add extraneous double-quotes (mono always adds them for us...)

            ProcessStartInfo psi = new ProcessStartInfo(ffmpegPath, commandLine);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = outputDir;

            Trace.WriteLine(string.Format(@"VideoFiles running ffmpeg {0} with command line {1}", ffmpegPath, commandLine));
            using (Process process = Process.Start(psi))
            {
                // Reading stderr to the end before waiting keeps ffmpeg from blocking on a full
                // pipe.
                string errMessage = process.StandardError.ReadToEnd();
                process.WaitForExit();
                retVal = process.ExitCode == 0;
                if (!retVal && notifyFail)
                {
                    /* write a .bat file which can be executed to fix the join */
                    using (var batFile = new StreamWriter(Common.LongifyPathIfNecessary(Path.Combine(
                        outputDir, string.Format("join_{0}.cmd", videoId)))))
                    {
                        batFile.WriteLine("{0} {1}", ffmpegPath, commandLine);
                        batFile.WriteLine("pause");
                    }

                    string readMeFile = Path.Combine(outputDir, string.Format("readme_{0}.txt", videoId));
                    using (var readMe = new StreamWriter(Common.LongifyPathIfNecessary(readMeFile), true))
                    {
                        readMe.WriteLine("FFMPEG failed to {0}.", operation);
                        readMe.Write("You can attempt it again by clicking on ");
                        readMe.WriteLine(string.Format("join_{0}.cmd in this directory", videoId));
                        readMe.WriteLine();
                        readMe.WriteLine("FFMPEG output was: ");
                        readMe.WriteLine(errMessage);
                        readMe.WriteLine();
                    }

                    mainForm.SignalJobError(string.Format("See {0}", readMeFile));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Writes an ffmpeg concat list of part names 1 to numParts and joins them with stream copy
        /// into an MP4 in outputDir. Parts are removed only on success, so the join_ script written
        /// on failure still finds them.
        /// </summary>
        private bool DoOldConcat()
        {
            string concatFile = Path.Combine(outputDir, string.Format("concat_{0}.txt", videoId));
            concatFile = Common.LongifyPathIfNecessary(concatFile);
            using (StreamWriter concatFileData = new StreamWriter(concatFile))
            {
                for (int part = 1; part <= numParts; part++)
                {
                    concatFileData.WriteLine("file '{0}'", string.Format(partFileFormat, videoId, part));
                }
            }

            string metadataFile = null;
            if (Settings.Get<bool>(Settings.ADD_METADATA))
                metadataFile = GenerateMetadataFile(metadata);

            string newOutputFile = Path.GetFileNameWithoutExtension(outputFile) + ".mp4";
            // The third argument is ignored by the first template; in the second, the metadata
            // file is input 1 and -map_metadata 1 takes the global tags from it, while
            // aac_adtstoasc converts ADTS AAC for the MP4 container.
            string commandLine = string.Format((metadataFile == null) ?
                @"-hide_banner -y -f concat -i ""{0}"" -bsf:a aac_adtstoasc -c copy ""{1}""" :
                @"-hide_banner -y -f concat -i ""{0}"" {2} -map_metadata 1 -bsf:a aac_adtstoasc -c copy ""{1}""",
                concatFile, newOutputFile, string.Format(@"-f ffmetadata -i ""{0}""", metadataFile));

            bool success = RunFFMPEG(commandLine, "merge the parts", outputDir, videoId, mainForm, true);
            if (success)
            {
                RemoveTempFiles();
                if (metadataFile != null)
                    Common.DeleteFileLoop(metadataFile);
            }
            return success;
        }
        
        private bool DoOldTSConcat()
        {
            string concatFile = Path.Combine(outputDir, string.Format("concat_{0}.txt", videoId));
            concatFile = Common.LongifyPathIfNecessary(concatFile);
            string[] inputParts = new string[numParts];
            StringBuilder partName = new StringBuilder("file '", 500);
            for (int part = 1; part <= numParts; part++)
            {
                partName.AppendFormat("{0}'", string.Format(partFileFormat, videoId, part));
                inputParts[part - 1] = partName.ToString();
                // Cutting back to 6 characters keeps the "file '" prefix, so each entry reads like
                // file 'abc_part1.ts'.
                partName.Length = 6;
            }
            using (StreamWriter concatFileData = new StreamWriter(concatFile))
            {
                foreach (string part in inputParts)
                {
                    concatFileData.WriteLine(part);
                }
            }
            string newOutputFile = Path.GetFileNameWithoutExtension(outputFile) + ".ts";
            // The list name and output are bare file names, resolved against outputDir as ffmpeg's
            // working directory.
            bool retVal = RunFFMPEG(string.Format(@"-hide_banner -y -f concat -i concat_{0}.txt -c copy ""{1}""", videoId, newOutputFile), "merge ts parts", outputDir, videoId, mainForm, true);
            if (retVal)
            {
                RemoveTempFiles();
            }
            return retVal;
        }

        /// <summary>
        /// Case-insensitive: ".M4A" also counts as audio.
        /// </summary>
        private bool IsAudioFile()
        {
            string extension = Path.GetExtension(outputFile).ToLowerInvariant();
            if (extension == ".aac" || extension == ".m4a")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does a check to see if we have embedded subtitles in the file
        /// </summary>
        /// <returns>True if we found embedded subtitles</returns>
        private bool HasEmbeddedSubs()
        {
            // Only two sample parts, at the half and quarter points, are probed rather than the
            // whole video. Parts are numbered from 1, so a short video probes part 1.
            var fi1 = GetLocalPartFileName(Math.Max(1, numParts / 2));
            var fi2 = GetLocalPartFileName(Math.Max(1, numParts / 4));
            
            return ExtractSubs(fi1, true) || ExtractSubs(fi2, true);
        }

        /// <summary>
        /// Called to do a ts concat ONLY! Do not use this when we're using FFMPEG to do the conversion
        /// </summary>
        public bool DoTSConcatOnly()
        {
            bool isAudio = IsAudioFile();
            string fullTsFile = isAudio ? outputFile : Path.ChangeExtension(outputFile, ".ts");
            fullTsFile = Common.LongifyPathIfNecessary(fullTsFile);
            bool extractSubs = !isAudio && Settings.Get<bool>(Settings.EXTRACT_SUBTITLES);
            bool hasEmbeddedSubs = extractSubs ? HasEmbeddedSubs() : false;
            mainForm.UpdateStatusText("Merging parts");
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    DoTSConcat(fullTsFile);
                }
                catch (Exception x)
                {
                    Common.DeleteFileLoop(fullTsFile);
                    var msg = Common.FormatException("TSMerging", x);
                    Trace.WriteLine(string.Format("{0}: {1}", this.hostPlugin, msg));
                    if (attempt == 4)
                        throw;
                    else
                        continue;
                }
                break;
            }
            RemoveTempFiles();
            if (extractSubs & hasEmbeddedSubs)
                ExtractSubs(fullTsFile, false);
            return true;
        }

        /// <summary>
        /// The return value is inverted: true means the merge or the MP4 conversion failed, and
        /// false means it succeeded or was skipped because TS output was requested. A merge is
        /// tried 3 times; when all fail, the parts are kept.
        /// </summary>
        public bool DoConcat()
        {
            string extension = Path.GetExtension(outputFile).ToLowerInvariant();
            // The merged TS goes into outputDir under the output file's base name.
            string newTSFile = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(outputFile) + ".ts");
            string fullTsFile = Common.LongifyPathIfNecessary(newTSFile);
            mainForm.UpdateStatusText("Merging parts");
            bool extractSubs = Settings.Get<bool>(Settings.EXTRACT_SUBTITLES);
            bool hasEmbeddedSubs = extractSubs ? HasEmbeddedSubs() : false;
            for (int attempt = 0; attempt < 3; ++attempt)
            {
                try
                {
                    DoTSConcat(fullTsFile);
                }
                catch (Exception x)
                {
                    Common.DeleteFileLoop(fullTsFile);
                    string msg = Common.FormatException("TSMerging", x);
                    Trace.WriteLine(string.Format("{0}: {1}", this.hostPlugin, msg));
                    if (attempt == 2)
                        return true;
                    continue;
                }
                break;
            }
            RemoveTempFiles();

            // Subtitles come from the merged TS, before any conversion deletes it.
            if (extractSubs && hasEmbeddedSubs)
                ExtractSubs(newTSFile, false);

            // Either the setting or a .ts output extension makes the merged TS the final result.
            if (Settings.Get<bool>(Settings.DO_TS_OUTPUT) || extension == ".ts")
                return false;
            string newOutputFile = Path.GetFileNameWithoutExtension(outputFile) + ".mp4";
            string metadataFile = null;
            if (Settings.Get<bool>(Settings.ADD_METADATA))
                metadataFile = GenerateMetadataFile(metadata);

            string commandLine = string.Format((metadataFile == null) ? 
                @"-hide_banner -y -i ""{0}"" -c copy -bsf:a aac_adtstoasc ""{1}""" :
                @"-hide_banner -y -i ""{0}"" {2} -map_metadata 1 -c copy -bsf:a aac_adtstoasc ""{1}""",
                newTSFile, newOutputFile, string.Format(@"-f ffmetadata -i ""{0}""", metadataFile));

            mainForm.UpdateStatusText("Converting");
            bool retVal = RunFFMPEG(commandLine, "convert to MP4", outputDir, videoId, mainForm, true);
            // On success the TS and metadata file are deleted; on failure the TS stays beside the
            // readme and join_ script.
            if (retVal)
            {
                Common.DeleteFileLoop(newTSFile);
                if (metadataFile != null)
                    Common.DeleteFileLoop(metadataFile);
            }
            return !retVal;
        }

        /// <summary>
        /// Uses ffmpeg's lavfi movie source with its subcc output to pull embedded captions into an
        /// SRT named after the output file, so "show.mp4" gives "show-subtitles.srt". ffmpeg's exit
        /// code is ignored; success means a non-empty SRT exists. -n stops ffmpeg from overwriting
        /// an existing SRT.
        /// </summary>
        private bool ExtractSubs(string tsFile, bool isTest)
        {
            string srtOutputFile = string.Format("{0}-subtitles.srt", Path.GetFileNameWithoutExtension(outputFile));
            string extractCommand = string.Format(@"-hide_banner -f lavfi -i movie=""{0}""[out+subcc] -vn -n ""{1}""", 
                Path.GetFileName(tsFile), srtOutputFile);
            mainForm.UpdateStatusText("Checking/extracting embedded subtitles (may take a while)");
            RunFFMPEG(extractCommand, "extract the subtitles", outputDir, videoId, mainForm, false);

            bool result = false;
            var checkResult = Common.LongifyPathIfNecessary(Path.Combine(outputDir, srtOutputFile));
            var fi = new FileInfo(checkResult);
            if (fi.Exists)
            {
                result = fi.Length != 0;
                // An empty SRT is always deleted; in test mode a non-empty one is deleted too,
                // since only its presence was wanted.
                if (!result | isTest)
                    Common.DeleteFileLoop(checkResult);
            }

            return result;
        }

        private void RemoveTempFiles()
        {
            // Now remove all the intermediate files
            string filespec = string.Format(partFileFormat, videoId, "*");
            // The wildcard deletes every part for this video id, however many exist.
            string outDir = Common.LongifyPathIfNecessary(outputDir);
            DirectoryInfo di = new DirectoryInfo(outDir);
            FileInfo[] parts = di.GetFiles(filespec);
            foreach (FileInfo file in parts)
            {
                Common.DeleteFileLoop(file.FullName);
            }

            string concatFile = Path.Combine(outputDir, string.Format("concat_{0}.txt", videoId));
            Common.DeleteFileLoop(concatFile);
            if (createdDir)
            {
                try
                {
                    // Non-recursive, so only an empty directory is removed.
                    Directory.Delete(outDir);
                }
                catch (IOException)
                {
                    // We don't care if it's not empty, we using \Recursive affects our parent directories
                }
            }
        }

        public void Cancel()
        {
            RemoveTempFiles();
        }

        public string GetLocalPartFileName(int part)
        {
            // Directory "D:\dl", id "abc" and part 3 give "D:\dl\abc_part3.ts".
            return Path.Combine(this.outputDir, string.Format(partFileFormat, videoId, part));
        }

        public void SetMetadata(Dictionary<MetadataFields, string> newMetadata)
        {
            // The reference swap is atomic, so a thread building an ffmpeg command sees either the
            // old dictionary or the new one whole.
            Interlocked.Exchange<Dictionary<VideoFiles.MetadataFields, string>>(ref metadata, newMetadata);
        }

        public static string GenerateMetadataFile(Dictionary<MetadataFields, string> metadata)
        {
            if (metadata == null || metadata.Count == 0)
                return null;

            string newTempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".txt");
            using (var sw = new StreamWriter(Common.LongifyPathIfNecessary(newTempFile), false, Encoding.UTF8))
            {
                sw.WriteLine(";FFMETADATA1");
                sw.WriteLine(";File generated by LetMeAtIt, you can delete it now");
                string value;
                /* 
                 *  Tags including TV show name, episode title, episode ID, and more usually available in iTunes purchases:
                 *  tvshow, tvepisode, tvseason, episode_sort, tvnetwork, track, grouping, show, sort_name, episode_id
                 */
                if (metadata.TryGetValue(MetadataFields.TITLE, out value))
                    sw.WriteLine(@"title={0}", value);
                if (metadata.TryGetValue(MetadataFields.CONTENTID, out value))
                    sw.WriteLine("episode_id={0}", value);
                if (metadata.TryGetValue(MetadataFields.DISTRIBUTOR, out value))
                    sw.WriteLine(@"author={0}", value);
                if (metadata.TryGetValue(MetadataFields.SUBTITLE, out value))
                    sw.WriteLine(@"grouping={0}", value);
                if (metadata.TryGetValue(MetadataFields.PRODUCER, out value))
                    sw.WriteLine(@"album_artist={0}", value);
                if (metadata.TryGetValue(MetadataFields.KEYWORDS, out value))
                    sw.WriteLine(@"keywords={0}", value);
                if (metadata.TryGetValue(MetadataFields.COMMENTS, out value))
                {
                    sw.WriteLine(@"description={0}", value);
                    sw.WriteLine(@"synopsis={0}", value);
                }
                if (metadata.TryGetValue(MetadataFields.YEAR, out value))
                    sw.WriteLine(@"year={0}", value);
                if (metadata.TryGetValue(MetadataFields.PRODUCER, out value))
                    sw.WriteLine(@"copyright={0}", value);

                // Chapters are written raw after a blank line, so the value must already be in
                // ffmetadata chapter syntax.
                if (metadata.TryGetValue(MetadataFields.CHAPTERS, out value))
                {
                    sw.WriteLine();
                    sw.WriteLine(value);
                }
            }

            return newTempFile;
        }

        /// <summary>
        /// ffmpeg writes a sibling file, so "movie.mp4" becomes "movie.meta.mp4", which then
        /// replaces the original with up to 3 tries 250 ms apart. If ffmpeg fails the original is
        /// left as it was; the metadata file is deleted either way.
        /// </summary>
        public static void AddMetadataToFile(string resultFile, Dictionary<MetadataFields, string> metadata)
        {
            if (metadata == null)
                return;
            string tempFile = GenerateMetadataFile(metadata);
            Thread.Sleep(250);
            string newFile = Path.ChangeExtension(resultFile, ".meta"+Path.GetExtension(resultFile));
            if (RunFFMPEG(string.Format(@"-hide_banner -i ""{0}"" -f ffmetadata -i ""{1}"" -threads auto -map_metadata 1 -c copy -y ""{2}""",
                resultFile, tempFile, newFile), "embedding metadata", Path.GetDirectoryName(resultFile), null, null, false))
            {
                for (int retries = 0; retries < 3; retries++)
                {
                    try
                    {
                        Common.ReplaceFile(newFile, resultFile, null, true);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(string.Format("VideoFiles caught exception {0} replacing {1} with {2}", e.Message, resultFile, newFile));
                        Thread.Sleep(250);
                        continue;
                    }
                    break;
                }
            }
            Common.DeleteFileLoop(tempFile);
        }
    }
}
