/*
 * Parses a line-based key=value manifest into a version, launcher and package descriptors,
 * optional directories and a file list, and collects warnings for bad lines instead of throwing.
 * Paths from the manifest and the cache are normalised to backslash relative paths that stay
 * inside the install root, and FileUrl turns one back into a download URL. Hashing produces
 * lowercase hex SHA-1 of bytes or of a file streamed in 1 MB blocks. FileCache maps path, size and
 * last-write ticks to a hash, so GetHash rereads a file only when its size or timestamp changed or
 * force is set, and saves the map through a temp file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace IxnoFen
{
	/// <summary>
	/// One file= entry: normalised relative path, byte size and lowercase 40-character hex SHA-1.
	/// </summary>
	internal class ManifestFile
	{
		public string Path;
		public long Size;
		public string Sha1;
	}

	internal class Manifest
	{
		public string Version = "";
		public string LauncherSha1;
		/// <summary>
		/// Stays -1 unless a valid launcher= line is read; the package sizes likewise stay -1
		/// without a valid line.
		/// </summary>
		public long LauncherSize = -1;
		public string PackageUrl;
		public long PackageSize = -1;
		public string PackageSha1;
		// package_lite= entry, same form as package=
		public string LitePackageUrl;
		public long LitePackageSize = -1;
		public string LitePackageSha1;
		/// <summary>
		/// Normalised relative directories without trailing separators; duplicates are not added.
		/// </summary>
		public readonly List<string> OptionalDirs = new List<string>();
		public readonly List<ManifestFile> Files = new List<ManifestFile>();
		/// <summary>
		/// Each warning carries the 1-based line number of the skipped line.
		/// </summary>
		public readonly List<string> Warnings = new List<string>();

		public static Manifest Parse(string text)
		{
			Manifest m = new Manifest();
			// Null text gives an empty manifest with Version "" rather than an error.
			if (text == null) return m;
			// Drops a leading byte order mark so it does not stick to the first key.
			if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
			// Maps each file path to its slot in Files, case-insensitively, so a repeated path
			// replaces the earlier entry in place and keeps its first position.
			Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			// Splitting on \n and trimming each line also strips a trailing \r, so CRLF text
			// parses the same.
			string[] lines = text.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i].Trim();
				if (line.Length == 0 || line[0] == '#') continue;
				int eq = line.IndexOf('=');
				// eq <= 0 covers both a missing '=' and a line starting with '=' (empty key); both
				// get the "no '='" warning.
				if (eq <= 0)
				{
					m.Warnings.Add("line " + (i + 1) + ": no '='");
					continue;
				}
				// Keys are case-insensitive; only the first '=' splits, so a value may itself
				// contain '='.
				string key = line.Substring(0, eq).Trim().ToLowerInvariant();
				string val = line.Substring(eq + 1).Trim();
				if (key == "version")
				{
					m.Version = val;
				}
				else if (key == "launcher")
				{
					string[] p = val.Split('|');
					long s;
					// launcher=size|sha1; the hash is stored lowercase to match the form
					// Hashing.Hex produces.
					if (p.Length == 2 && TryLong(p[0], out s) && IsSha1(p[1].Trim()))
					{
						m.LauncherSize = s;
						m.LauncherSha1 = p[1].Trim().ToLowerInvariant();
					}
					else
						m.Warnings.Add("line " + (i + 1) + ": bad launcher entry");
				}
				else if (key == "package" || key == "package_lite")
				{
					string url, sha;
					long size;
					// Both package keys use url|size|sha1; a later valid line of the same key
					// overwrites earlier values, and an invalid one leaves them.
					if (!TryPackage(val, out url, out size, out sha))
						m.Warnings.Add("line " + (i + 1) + ": bad " + key + " entry");
					else if (key == "package")
					{
						m.PackageUrl = url;
						m.PackageSize = size;
						m.PackageSha1 = sha;
					}
					else
					{
						m.LitePackageUrl = url;
						m.LitePackageSize = size;
						m.LitePackageSha1 = sha;
					}
				}
				else if (key == "optional")
				{
					string[] parts = val.Split('|');
					// optional=x|dir: only the second field is used, with trailing slashes
					// removed, e.g. "a|Data/Movies/" gives Data\Movies.
					string dir = parts.Length == 2 ? NormalizePath(parts[1].Trim().TrimEnd('\\', '/')) : null;
					if (dir == null)
						m.Warnings.Add("line " + (i + 1) + ": bad optional entry");
					else if (!m.OptionalDirs.Contains(dir))
						m.OptionalDirs.Add(dir);
				}
				else if (key == "file")
				{
					string[] p = val.Split('|');
					long size;
					// file=path|size|sha1; size may be zero here, unlike package sizes.
					if (p.Length != 3 || !TryLong(p[1], out size) || !IsSha1(p[2].Trim()))
					{
						m.Warnings.Add("line " + (i + 1) + ": bad file entry");
						continue;
					}
					string path = NormalizePath(p[0]);
					if (path == null)
					{
						m.Warnings.Add("line " + (i + 1) + ": rejected path '" + p[0] + "'");
						continue;
					}
					ManifestFile f = new ManifestFile();
					f.Path = path;
					f.Size = size;
					f.Sha1 = p[2].Trim().ToLowerInvariant();
					int at;
					if (index.TryGetValue(path, out at)) m.Files[at] = f; // last wins
					else
					{
						index[path] = m.Files.Count;
						m.Files.Add(f);
					}
				}
				else
					m.Warnings.Add("line " + (i + 1) + ": unknown key '" + key + "'");
			}
			return m;
		}

		// package= / package_lite= value -> url|size|sha1
		private static bool TryPackage(string val, out string url, out long size, out string sha)
		{
			url = null; sha = null; size = -1;
			string[] p = val.Split('|');
			// A package needs a positive size and an absolute http or https URL; AbsoluteUri
			// stores the escaped, normalised form.
			if (p.Length != 3 || !TryLong(p[1], out size) || size <= 0 || !IsSha1(p[2].Trim())) return false;
			Uri u;
			if (!Uri.TryCreate(p[0].Trim(), UriKind.Absolute, out u) ||
				(u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return false;
			url = u.AbsoluteUri;
			sha = p[2].Trim().ToLowerInvariant();
			return true;
		}

		public bool IsOptional(string relPath)
		{
			// Matches only entries below the directory: for Data\Movies, Data\Movies\a.bik
			// matches, but Data\Movies itself and Data\MoviesX\a.bik do not. relPath must already
			// use backslashes.
			foreach (string dir in OptionalDirs)
				if (relPath.Length > dir.Length && relPath[dir.Length] == '\\' &&
					relPath.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
					return true;
			return false;
		}

		private static bool TryLong(string s, out long v)
		{
			// Negative numbers are rejected, so the -1 defaults never come from input.
			return long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 0;
		}

		public static bool IsSha1(string s)
		{
			// Accepts either case of hex; callers lowercase the value after this check.
			if (s == null || s.Length != 40) return false;
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
					return false;
			}
			return true;
		}

		//  relative paths use backslashes and must stay inside the install root
		//  (no rooted / UNC / ADS / traversal)
		public static string NormalizePath(string p)
		{
			if (p == null) return null;
			// A leading separator or any colon returns null, which rules out rooted, UNC,
			// drive-relative and alternate-stream paths.
			p = p.Trim().Replace('/', '\\');
			if (p.Length == 0 || p.StartsWith("\\") || p.IndexOf(':') >= 0) return null;
			string[] parts = p.Split('\\');
			char[] bad = Path.GetInvalidFileNameChars();
			for (int i = 0; i < parts.Length; i++)
			{
				string part = parts[i];
				// Empty segments from doubled or trailing separators, ".", and ".." are rejected,
				// not collapsed, so a\..\b returns null.
				if (part.Length == 0 || part == "." || part == "..") return null;
				if (part.IndexOfAny(bad) >= 0) return null;
				// Windows drops trailing spaces and dots from names, so segments such as "..." or
				// ". ." are rejected too.
				if (part.TrimEnd(' ', '.').Length == 0) return null; // "." / ".." variants
			}
			// E.g. " data/x.pak " comes back as data\x.pak.
			return string.Join("\\", parts);
		}

		//  each segment URL-encoded individually - Uri.EscapeDataString on a whole
		//  path would encode the separators.
		public static string FileUrl(string baseUrl, string relPath)
		{
			StringBuilder sb = new StringBuilder(baseUrl);
			// Builds base/files/seg1/seg2; a\b c.txt becomes files/a/b%20c.txt under the base.
			if (!baseUrl.EndsWith("/")) sb.Append('/');
			sb.Append("files/");
			string[] parts = relPath.Split('\\');
			for (int i = 0; i < parts.Length; i++)
			{
				if (i > 0) sb.Append('/');
				sb.Append(Uri.EscapeDataString(parts[i]));
			}
			return sb.ToString();
		}
	}

	internal static class Hashing
	{
		public static string Hex(byte[] b)
		{
			StringBuilder sb = new StringBuilder(b.Length * 2);
			for (int i = 0; i < b.Length; i++)
				sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture));
			return sb.ToString();
		}

		public static string Sha1Bytes(byte[] data)
		{
			using (SHA1 sha = SHA1.Create())
				return Hex(sha.ComputeHash(data));
		}

		// reports the bytes read through progress
		public static string Sha1File(string path, Action<long> progress)
		{
			using (SHA1 sha = SHA1.Create())
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
			{
				byte[] buf = new byte[1024 * 1024];
				int n;
				// Hashes incrementally; progress gets each chunk's byte count, not a running
				// total.
				while ((n = fs.Read(buf, 0, buf.Length)) > 0)
				{
					sha.TransformBlock(buf, 0, n, null, 0);
					if (progress != null) progress(n);
				}
				// An empty final block completes the hash so sha.Hash can be read.
				sha.TransformFinalBlock(buf, 0, 0);
				return Hex(sha.Hash);
			}
		}
	}

	//======================================================================
	//  File hash cache: relative path + size + LastWriteTimeUtc.Ticks -> sha1
	//  lines: path|size|lastwritetimeutcticks|sha1
	//======================================================================
	internal class FileCache
	{
		private class Entry { public long Size; public long Ticks; public string Sha1; }
		/// <summary>
		/// Keys are normalised relative paths compared case-insensitively, like Windows file names.
		/// </summary>
		private readonly Dictionary<string, Entry> map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

		public int Count { get { return map.Count; } }

		public static FileCache Load(string file)
		{
			FileCache c = new FileCache();
			try
			{
				if (!File.Exists(file)) return c;
				foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
				{
					string[] p = line.Split('|');
					// Lines with the wrong field count, bad numbers, a non-hex hash or a rejected
					// path are skipped one by one; a read error leaves an empty cache.
					if (p.Length != 4) continue;
					long size, ticks;
					if (!long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) continue;
					if (!long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) continue;
					if (!Manifest.IsSha1(p[3])) continue;
					string path = Manifest.NormalizePath(p[0]);
					if (path != null) c.Set(path, size, ticks, p[3].ToLowerInvariant());
				}
			}
			catch { }
			return c;
		}

		public void Save(string file)
		{
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, Entry> kv in map)
				sb.Append(kv.Key).Append('|').Append(kv.Value.Size.ToString(CultureInfo.InvariantCulture)).Append('|')
				  .Append(kv.Value.Ticks.ToString(CultureInfo.InvariantCulture)).Append('|').Append(kv.Value.Sha1).Append("\r\n");
			// Writes file.tmp and then moves it into place; the old file is deleted first because
			// File.Move fails when the target exists.
			string tmp = file + ".tmp";
			File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
			if (File.Exists(file)) File.Delete(file);
			File.Move(tmp, file);
		}

		//  null when nothing cached for this size+mtime
		public string Lookup(string path, long size, long ticks)
		{
			Entry e;
			// A hit needs both the same size and the same write ticks; a change in either returns
			// null.
			if (map.TryGetValue(path, out e) && e.Size == size && e.Ticks == ticks) return e.Sha1;
			return null;
		}

		public void Set(string path, long size, long ticks, string sha1)
		{
			Entry e = new Entry();
			e.Size = size;
			e.Ticks = ticks;
			e.Sha1 = sha1;
			map[path] = e;
		}

		//  relative path inside root -> sha1 of the file; null if it is not a file
		public string GetHash(string root, string rel, bool force, Action<long> progress, out bool computed)
		{
			computed = false;
			string full = Path.Combine(root, rel);
			FileInfo fi = new FileInfo(full);
			// A missing path returns null with computed false; so does a directory, since
			// FileInfo.Exists is false for one.
			if (!fi.Exists) return null;
			long ticks = fi.LastWriteTimeUtc.Ticks;
			// force skips the lookup, but the fresh hash is still stored.
			if (!force)
			{
				string cached = Lookup(rel, fi.Length, ticks);
				if (cached != null) return cached;
			}
			string sha = Hashing.Sha1File(fi.FullName, progress);
			computed = true;
			// computed tells the caller the file was actually read; the new hash replaces any
			// cached entry for rel.
			Set(rel, fi.Length, ticks, sha);
			return sha;
		}
	}
}
