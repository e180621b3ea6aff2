/*
 * Reads BIOS telemetry JSON files from a folder on the EFI system partition and keeps them keyed
 * by file name. Construction mounts the partition at once by driving diskpart: it finds the FAT32
 * system volume, removes and reassigns its letter, then lists volumes again to learn that letter.
 * Each valid file becomes an immutable EspOffloadedTelemetry. A file that fails to parse or
 * validate is logged and skipped, while a failure to mount is logged without throwing.
 */
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities.Telemetry
{
    /// <summary>
    /// Snapshot of one telemetry file; ToImmutableList copies the caller's list, so later changes
    /// to that list do not show here.
    /// </summary>
    public readonly struct EspOffloadedTelemetry
    {
        public readonly string FileName;
        public readonly uint NumberOfRecords;
        public readonly string SystemId;
        public readonly string ServiceTag;
        public readonly DateTime Time;

        public readonly System.Collections.Immutable.ImmutableList<string> Records;

        public EspOffloadedTelemetry(string fileName, uint numberOfRecords, string systemId, string serviceTag, DateTime time, List<string> records)
        {
            FileName = fileName;
            NumberOfRecords = numberOfRecords;
            SystemId = systemId;
            ServiceTag = serviceTag;
            Time = time;
            Records = System.Collections.Immutable.ImmutableList.ToImmutableList(records);
        }
    }
    public class EspBiosIqTelemetry
    {
        private readonly IDtpLog _log;

        /// <summary>
        /// Entries only accumulate, so calling FetchOffloadRecordsFromEsp again adds new files and
        /// skips names already present.
        /// </summary>
        public Dictionary<string, EspOffloadedTelemetry> OffloadedRecords { get; } = new();

        public EspBiosIqTelemetry(IDtpLog log)
        {
            _log = log;
            // The constructor performs the mount and all file reads synchronously. It does not
            // throw from them, because the fetch catches every Exception.
            FetchOffloadRecordsFromEsp();
        }

        public void FetchOffloadRecordsFromEsp()
        {
            try
            {
                var driveLetter = MountEsp();

                var espDir = new DirectoryInfo(driveLetter + @":\EFI\Torritix\BiosTelemetry");
                if (!espDir.Exists)
                {
                    throw new DtpException($"Mounting folder at {driveLetter}" + @":\EFI\Torritix\BiosTelemetry");
                }
                var files = espDir.GetFiles();
                foreach (var file in files)
                {
                    // The name match is case-sensitive. Skipping names already loaded also keeps
                    // Dictionary.Add below from throwing on a duplicate key.
                    if (!(file.Name.Contains("Bios_Telemetry")) || OffloadedRecords.ContainsKey(file.Name))
                    {
                        continue;
                    }
                    JsonDocument json;
                    try
                    {
                        // NUL characters are removed before parsing, because JsonDocument rejects
                        // them outside strings.
                        json = JsonDocument.Parse(File.ReadAllText(file.FullName, new ASCIIEncoding()).Replace("\0", ""));
                    }
                    catch (JsonException e)
                    {
                        // Only malformed JSON is skipped here. A read error such as an IOException
                        // escapes to the outer catch and ends the scan of all remaining files.
                        _log?.Error("Failure during FetchOffloadRecordsFromEsp").Debug(e);
                        continue;
                    }

                    try
                    {
                        var content = json.RootElement;
                        var uefiTime = content.GetProperty("UefiTime").GetString();
                        // NumberOfRecords is read as a JSON string. A missing property or a wrong
                        // kind throws through the finally to the outer catch, which ends the whole
                        // scan.
                        var numRecords = Convert.ToUInt32(content.GetProperty("NumberOfRecords").GetString());
                        var telemetryRecords = content.GetProperty("TelemetryRecords");

                        // The declared count must equal the array length. For example, "3" with
                        // two array entries logs and skips the file.
                        if (numRecords != telemetryRecords.GetArrayLength())
                        {
                            var exception = new DtpException("ESP Record File has been tampered with");
                            _log?.Error("Failure during FetchOffloadRecordsFromEsp").Debug(exception);
                            continue;
                        }

                        var records = new List<string>();
                        for (var i = 0; i < numRecords; i++)
                        {
                            // ToString keeps objects and arrays as raw JSON text and strings as
                            // their plain value.
                            records.Add(telemetryRecords[i].ToString());
                        }

                        try
                        {
                            // The time must be exactly four-digit year, two-digit month and day,
                            // then 24-hour hours, minutes and seconds, with slashes and colons.
                            // Any other form, or a null, logs and skips only this file.
                            var fileTime = DateTime.ParseExact(uefiTime, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);

                            var offloadedTelemetry = new EspOffloadedTelemetry(file.Name, numRecords, content.GetProperty("SystemId").GetString(),
                                content.GetProperty("ServiceTag").GetString(), fileTime, records);
                            OffloadedRecords.Add(file.Name, offloadedTelemetry);
                        }
                        catch (Exception e)
                        {
                            _log?.Error("Failure during FetchOffloadRecordsFromEsp").Debug(e);
                            continue;
                        }
                    }
                    finally
                    {
                        // Disposing in finally returns the document's pooled memory on every
                        // continue path as well as on normal completion.
                        json?.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                _log?.Error("Failure during FetchOffloadRecordsFromEsp").Debug(e);
            }
        }

        /// <summary>
        /// Order matters: the volume must be found and its letter reassigned before
        /// GetEspDriveLetter can read the letter back. Either failure throws to the caller's catch.
        /// </summary>
        private char MountEsp()
        {
            if (!GetEspVolumeName(out var espVolumeName) || !AssignDriveLetter(espVolumeName))
            {
                throw new DtpException("Failure during MountEsp");
            }
            return GetEspDriveLetter();
        }

        /// <summary>
        /// Commands go to diskpart's standard input, which is then closed so diskpart reaches end
        /// of input and exits. Output is captured after exit and returned even when the exit code
        /// is non-zero.
        /// </summary>
        private bool RunDiskPartProcess(string[] commands, out StringReader output)
        {
            using var diskpart = new System.Diagnostics.Process()
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = System.IO.Path.Combine(System.Environment.SystemDirectory, "diskpart.exe"),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true
                }
            };

            diskpart.Start();
            using (var inputStreamWriter = diskpart.StandardInput)
            {
                foreach (var cmd in commands) inputStreamWriter.WriteLine(cmd);

                inputStreamWriter.Close();

                diskpart.WaitForExit();
                using (var standardOutput = diskpart.StandardOutput)
                {
                    output = new StringReader(standardOutput.ReadToEnd());
                }

                return diskpart.ExitCode == 0;
            }
        }

        private bool GetEspVolumeName(out string volumeName)
        {
            volumeName = null;
            if (RunDiskPartProcess(new[] { "LIST VOLUME" }, out var output))
            {
                // Lines are upper-cased so FAT32 and SYSTEM match in any case; the first line
                // containing both is used.
                var line = output.ReadLine()?.ToUpper();
                while (line != null)
                {
                    if (line.Contains("FAT32") && line.Contains("SYSTEM"))
                    {
                        var details = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // The first two tokens form the volume name, e.g. "VOLUME 2", which is the
                        // shape AssignDriveLetter's pattern accepts.
                        volumeName = string.Join(" ", details[0], details[1]);
                        return true;
                    }

                    line = output.ReadLine()?.ToUpper();
                }
            }

            return false;
        }

        private bool AssignDriveLetter(string volumeName, char driveLetter = ' ')
        {
            if (string.IsNullOrWhiteSpace(volumeName))
            {
                return false;
            }

            // The pattern accepts only one word, a single space and digits, so the SELECT line
            // names exactly one volume. A non-blank driveLetter must also be a letter.
            if (!Regex.IsMatch(volumeName, @"^\S+ \d+$") || (driveLetter != ' ' && !char.IsLetter(driveLetter)))
            {
                return false;
            }

            // A space means no letter was requested, so the bare ASSIGN lets diskpart choose one.
            var assignCommand = driveLetter == ' ' ? "ASSIGN" : $"ASSIGN LETTER={driveLetter}";

            // REMOVE drops any current letter before ASSIGN gives a new one, so the letter can
            // change and must be read back afterwards.
            var commands = new[]
            {
            "SELECT " + volumeName,
            "REMOVE",
            assignCommand
        };

            // Success needs both exit code 0 and diskpart's confirmation text. That text is
            // matched in its original case, since this output is not upper-cased.
            if (RunDiskPartProcess(commands, out var output) && output.ReadToEnd().Contains("DiskPart successfully assigned"))
            {
                return true;
            }

            return false;
        }

        private char GetEspDriveLetter()
        {
            if (RunDiskPartProcess(new[] { "LIST VOLUME" }, out var output))
            {
                var line = output.ReadLine()?.ToUpper();
                while (line != null)
                {
                    if (line.Contains("FAT32") && line.Contains("SYSTEM"))
                    {
                        var details = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        // Token positions depend on which columns are filled. "VOLUME 2 S LABEL
                        // FAT32 ..." has FAT32 at index 4 and returns 'S'. "VOLUME 2 S FAT32 ..."
                        // has FAT32 at index 3 with a one-char index 2, and also returns 'S'.
                        // "VOLUME 2 FAT32 ..." has no letter, so the search stops.
                        if (details[4].Equals("FAT32") || (details[3].Equals("FAT32") && details[2].Length == 1))
                        {
                            return details[2].ToCharArray()[0];
                        }
                        else if (details[2].Equals("FAT32"))
                        {
                            break;
                        }
                    }

                    line = output.ReadLine()?.ToUpper();
                }
            }
            // Reached when diskpart fails, when no FAT32 system line exists, or when that line has
            // no drive letter.
            throw new DtpException("Failure in fetching Esp Drive Letter");
        }
    }
}
