/*
 * Finds, reads, writes and deletes the binary and JSON data files kept in a folder named ZalvoTro
 * under the Windows directory. CheckFiles scans that folder for three file families (ipbl, ipbf,
 * ipbr), validates each 16-byte header and records every valid file's id and version in the
 * instance's three dictionaries. The static members work on the same folder without needing an
 * instance. ReadStaticResponse unzips the body of one ipbr file, ReadFile and SaveFile move whole
 * files, and SetModifyPermissionsToIisUsers grants folder access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;

namespace RalvoVex.Managers
{
	internal class FileManager
	{
		/// <summary>
		/// Adds one entry to vers only when the file has the expected 3-letter ASCII tag and its
		/// embedded id reproduces its own file name; any other file is skipped silently.
		/// </summary>
		private void CheckZalvoTroDataFile(string name, string nameTemplate, string expectedFileId, Dictionary<int, long> vers)
		{
			if (!File.Exists(name))
				return;

			using (FileStream fs = File.OpenRead(name))
			using (BinaryReader reader = new BinaryReader(fs))
			{
				string fileId = Encoding.ASCII.GetString(reader.ReadBytes(3));
				if (fileId != expectedFileId)
					return;

				reader.ReadByte(); // File format revision number

				int id = reader.ReadInt32();
				// The id read from the header must produce exactly the file's name, so with id 12
				// and template ipbl*.bin only ipbl12.bin matches, and a file named ipbl012.bin is
				// skipped.
				string fileName = nameTemplate.Replace("*", id.ToString());
				if (fileName != Path.GetFileName(name))
					return;

				// The 8-byte version at offset 8 becomes the dictionary value keyed by the id.
				long ver = reader.ReadInt64();
				vers.Add(id, ver);
			}
		}

		public void CheckFiles()
		{
			if (!Directory.Exists(WorkFolder))
				return;

			// Each family passes its own tag and dictionary, so an ipbl file with an IBF header
			// fails the tag check and is not recorded.
			foreach (string name in Directory.GetFiles(WorkFolder, "ipbl*.bin"))
				CheckZalvoTroDataFile(name, "ipbl*.bin", "IBL", MultisetVer);

			foreach (string name in Directory.GetFiles(WorkFolder, "ipbf*.bin"))
				CheckZalvoTroDataFile(name, "ipbf*.bin", "IBF", FlaggedMultisetVer);

			foreach (string name in Directory.GetFiles(WorkFolder, "ipbr*.bin"))
				CheckZalvoTroDataFile(name, "ipbr*.bin", "IBR", StaticRespVer);
		}

		public static void DeleteFiles()
		{
			// This is logged before the folder check, so it appears even when there is nothing to
			// delete.
			EventLogManager.Write(LogMessageSource.Misc, "All data files will be deleted.", MessageId.ZalvoTroDataFileWillBeDeleted, LogLevel.Info);

			if (!Directory.Exists(WorkFolder))
				return;

			int count = 0;
			foreach (string name in new[] { "ipbl*.bin", "ipbf*.bin", "ipbr*.bin" }.SelectMany(x => Directory.GetFiles(WorkFolder, x)))
			{
				try
				{
					File.Delete(name);
					EventLogManager.Write(LogMessageSource.Misc, "Deleted " + Path.GetFileName(name) + ".", MessageId.ZalvoTroDataFileDeleted, LogLevel.Verbose);
					// Only successful deletions are counted, so a file that fails is logged and
					// the loop moves on to the next name.
					++count;
				}
				catch (Exception e)
				{
					EventLogManager.WriteError(LogMessageSource.Misc, "Failed to delete: " + name + ".", MessageId.ZalvoTroDataFileFailedToDelete, e);
				}
			}

			if (count > 0)
				EventLogManager.Write(LogMessageSource.Misc, $"Deleted {count} data file(s).", MessageId.UsageDataFilesDeleted, LogLevel.Verbose);
		}

		public static string ReadStaticResponse(int staticResponseId)
		{
			// The file name is derived from the id alone, so id 7 reads ipbr7.bin.
			string name = Path.Combine(WorkFolder, $"ipbr{staticResponseId}.bin");
			if (!File.Exists(name))
			{
				EventLogManager.WriteError(LogMessageSource.Misc, $"Static Response ID {staticResponseId} file is not found.", MessageId.UsageStaticResponseFileMissing, null);
				return null;
			}

			byte[] buffer = File.ReadAllBytes(name);

			// Binary Format Rev.1
			// +--------+--------+-------------+
			// | offset | length | description |
			// +--------+--------+-------------+
			// |   0    |   3    | "IBR"       |
			// |   3    |   1    | Revision    |
			// |   4    |   4    | ResponseId  |
			// |   8    |   8    | Version     |
			// |   16   |  len   | Gzipped response body |
			// +--------+--------+-------------+

			byte[] gzippedResponse;
			// The header is read here, outside the try block below, so a read failure in these
			// steps leaves the method by exception rather than returning null.
			using (MemoryStream ms = new MemoryStream(buffer))
			using (BinaryReader reader = new BinaryReader(ms))
			{
				string fileId = Encoding.ASCII.GetString(reader.ReadBytes(3));
				if (fileId != "IBR")
				{
					EventLogManager.WriteError(LogMessageSource.Misc, $"Static Response ID {staticResponseId}. Incorrect file header (1).", MessageId.UsageStaticResponseBadFile, null);
					return null;
				}

				reader.ReadByte(); // File format revision number

				int id = reader.ReadInt32();
				// The version is read only to move past it, which leaves the stream at offset 16
				// where the compressed body starts.
				reader.ReadInt64();
				if (id != staticResponseId)
				{
					EventLogManager.WriteError(LogMessageSource.Misc, $"Static Response ID {staticResponseId}. Incorrect file header (2).", MessageId.UsageStaticResponseWrongId, null);
					return null;
				}

				// Everything after the header is the body, so a 100-byte file yields 100 - 16 = 84
				// compressed bytes.
				int gzippedResponseLen = (int)(buffer.Length - ms.Position);
				gzippedResponse = new byte[gzippedResponseLen];
				Array.Copy(buffer, ms.Position, gzippedResponse, 0, gzippedResponseLen);
			}

			try
			{
				// The decompressed bytes are decoded as UTF-8 text, and any failure here is logged
				// and turned into null.
				using (MemoryStream ms = new MemoryStream(gzippedResponse))
				using (GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress))
				using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
					return reader.ReadToEnd();
			}
			catch (Exception e)
			{
				EventLogManager.WriteError(LogMessageSource.Misc, $"Static Response ID {staticResponseId}. Failed to unzip.", MessageId.UsageStaticResponseFailedUnzip, e);
				return null;
			}
		}

		public static T ReadFile<T>(string filename) where T : class
		{
			string name = Path.Combine(WorkFolder, filename);
			if (!File.Exists(name))
				return null;

			try
			{
				// The file holds UTF-8 JSON that is converted to T, and a missing or unreadable
				// file gives null instead of an exception.
				return JsonConvert.DeserializeObject<T>(File.ReadAllText(name, Encoding.UTF8));
			}
			catch (Exception e)
			{
				EventLogManager.WriteError(LogMessageSource.Misc, "Failed to read file: " + name + ".", MessageId.UsageFailedReadFile, e);
				return null;
			}
		}

		public static void SaveFile(string filename, byte[] data)
		{
			try
			{
				// The folder is created on demand, so SaveFile works before any file exists, and
				// the write is skipped if the folder cannot be created.
				Directory.CreateDirectory(WorkFolder);
			}
			catch (Exception e)
			{
				EventLogManager.WriteError(LogMessageSource.Misc, "Failed to create directory: " + WorkFolder + ".", MessageId.UsageFailedCreateDirectory, e);
				return;
			}

			string name = Path.Combine(WorkFolder, filename);
			try
			{
				// An existing file with the same name is replaced.
				File.WriteAllBytes(name, data);
			}
			catch (Exception e)
			{
				EventLogManager.WriteError(LogMessageSource.Misc, "Failed to save file: " + name + ".", MessageId.UsageFailedSaveFile, e);
			}
		}

		/// <summary>
		/// Lets the IIS worker processes (IIS_IUSRS), where the ISAPI filters run, write in the folder.
		/// </summary>
		public static void SetModifyPermissionsToIisUsers(string path)
		{
			var sid = new SecurityIdentifier("S-1-5-32-568");
			var rule = new FileSystemAccessRule(sid, FileSystemRights.Modify, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);

			var info = new DirectoryInfo(path);
			var security = info.GetAccessControl(AccessControlSections.Access);

			bool modified;
			// Set replaces any access rules the group already has with Modify on the folder itself
			// only, because InheritanceFlags.None covers no children.
			security.ModifyAccessRule(AccessControlModification.Set, rule, out modified);
			if (!modified)
				throw new InvalidOperationException("Failed to give modify permission to IIS users for path " + path);

			// This inherit-only rule gives Modify to subfolders and files without repeating it on
			// the folder, and it is added alongside the first rule rather than replacing it.
			var inheritRule = new FileSystemAccessRule(sid, FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
			bool inheritModified;
			security.ModifyAccessRule(AccessControlModification.Add, inheritRule, out inheritModified);
			if (!inheritModified)
				throw new InvalidOperationException("Failed to give modify permission inheritance to IIS users for " + path);

			// Neither rule takes effect until this write, so an exception thrown above leaves the
			// folder's permissions unchanged.
			info.SetAccessControl(security);
		}

		private static readonly string WorkFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ZalvoTro");

		/// <summary>
		/// Each of the three maps is filled by CheckFiles with file id as the key and header
		/// version as the value, one map per file family.
		/// </summary>
		public Dictionary<int, long> MultisetVer { get; } = new Dictionary<int, long>();
		public Dictionary<int, long> FlaggedMultisetVer { get; } = new Dictionary<int, long>();
		public Dictionary<int, long> StaticRespVer { get; } = new Dictionary<int, long>();
	}
}
