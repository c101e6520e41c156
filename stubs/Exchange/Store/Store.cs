// Replaces the Exchange store that ExOLEDB opens: "file://./backofficestorage/<domain>/MBX/<user>/<folder…>/<item>.EML"
// and "…/<domain>/public folders/<folder>/…" are folders and files under the root PELLALOR_STORE names (else a
// "store" folder beside this dll), matched without regard to case as the store matches URLs. An item is its
// RFC 822 text; the properties set on it are kept beside it in "<item>.props", one escaped "name=value" a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

[assembly: InternalsVisibleTo("ExchangeDeliver")]

namespace ADODB
{
	internal static class Store
	{
		internal const string Prefix = "file://./backofficestorage/";
		// adErrURLDoesNotExist
		internal const int UrlDoesNotExist = -2146824561;
		// Latin-1 keeps every byte of a message as one char.
		internal static readonly Encoding Raw = Encoding.GetEncoding(28591);

		internal static string Root
		{
			get { return Environment.GetEnvironmentVariable("PELLALOR_STORE") ?? Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location), "store"); }
		}

		internal static string Resolve(string url)
		{
			if (!url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
				throw new COMException("URL does not exist: " + url, UrlDoesNotExist);
			string path = Root;
			foreach (string segment in url.Substring(Prefix.Length).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string next = Path.Combine(path, segment);
				if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(path))
					next = Directory.GetFileSystemEntries(path).FirstOrDefault(e => string.Equals(Path.GetFileName(e), segment, StringComparison.OrdinalIgnoreCase)) ?? next;
				path = next;
			}
			return path;
		}

		internal static string ToUrl(string path)
		{
			return Prefix + path.Substring(Root.Length).Replace('\\', '/').TrimStart('/');
		}

		internal static bool Exists(string path)
		{
			return File.Exists(path) || Directory.Exists(path);
		}

		internal static Dictionary<string, string> LoadProps(string path)
		{
			Dictionary<string, string> props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (File.Exists(path + ".props"))
				foreach (string line in File.ReadAllLines(path + ".props"))
					props[Uri.UnescapeDataString(line.Substring(0, line.IndexOf('=')))] = Uri.UnescapeDataString(line.Substring(line.IndexOf('=') + 1));
			return props;
		}

		internal static void SaveProps(string path, Dictionary<string, string> props)
		{
			File.WriteAllLines(path + ".props", props.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)).ToArray());
		}

		/// <summary>
		/// The properties ExOLEDB shows for an item or folder: DAV names, the permanent URL (the item's own URL, as
		/// nothing here renames items behind a reader), the httpmail and mailheader values of the message headers,
		/// and the stored properties over them.
		/// </summary>
		internal static Dictionary<string, object> ReadFields(string path, Dictionary<string, string> stored)
		{
			Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			values["DAV:href"] = ToUrl(path);
			values["DAV:displayname"] = Path.GetFileName(path);
			values["DAV:isfolder"] = Directory.Exists(path);
			// Exchange gives a permanent URL that stays valid after the item moves or is renamed.
			// Here it is the item's path URL, so after Move the old value no longer resolves.
			values["http://schemas.microsoft.com/exchange/permanenturl"] = ToUrl(path);
			if (File.Exists(path))
			{
				string body;
				Dictionary<string, string> headers = Mime.Headers(File.ReadAllText(path, Raw), out body);
				foreach (KeyValuePair<string, string> header in headers)
					values["urn:schemas:mailheader:" + header.Key] = header.Value;
				foreach (string name in new string[] { "subject", "from", "to", "cc", "bcc", "sender", "reply-to" })
					if (headers.ContainsKey(name))
						values["urn:schemas:httpmail:" + name] = headers[name];
				if (headers.ContainsKey("from"))
					values["urn:schemas:httpmail:fromemail"] = Regex.Match(headers["from"], "<([^>]*)>").Success ? Regex.Match(headers["from"], "<([^>]*)>").Groups[1].Value : headers["from"].Trim();
			}
			foreach (KeyValuePair<string, string> prop in stored)
				values[prop.Key] = prop.Value;
			return values;
		}

		internal static void Move(string from, string to, bool overwrite)
		{
			if (!Directory.Exists(Path.GetDirectoryName(to)))
				throw new COMException("URL does not exist: " + ToUrl(Path.GetDirectoryName(to)), UrlDoesNotExist);
			if (overwrite && Exists(to))
				Delete(to);
			File.Move(from, to);
			if (File.Exists(from + ".props"))
				File.Move(from + ".props", to + ".props");
		}

		internal static void Delete(string path)
		{
			if (!Exists(path))
				throw new COMException("URL does not exist: " + ToUrl(path), UrlDoesNotExist);
			if (Directory.Exists(path))
				Directory.Delete(path, true);
			else
				File.Delete(path);
			File.Delete(path + ".props");
		}
	}

	/// <summary>
	/// RFC 822 headers (unfolded, first occurrence wins) and the text/plain body CDO shows as TextBody.
	/// </summary>
	internal static class Mime
	{
		internal static Dictionary<string, string> Headers(string text, out string body)
		{
			Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			string name = null;
			int i = 0;
			for (; i < lines.Length && lines[i] != ""; i++)
			{
				if (lines[i][0] == ' ' || lines[i][0] == '\t')
				{
					if (name != null)
						headers[name] += " " + lines[i].Trim();
					continue;
				}
				int colon = lines[i].IndexOf(':');
				name = colon > 0 && !headers.ContainsKey(lines[i].Substring(0, colon).Trim()) ? lines[i].Substring(0, colon).Trim() : null;
				if (name != null)
					headers[name] = lines[i].Substring(colon + 1).Trim();
			}
			body = i + 1 < lines.Length ? string.Join("\r\n", lines, i + 1, lines.Length - i - 1) : "";
			return headers;
		}

		internal static string TextBody(string text)
		{
			string body;
			Dictionary<string, string> headers = Headers(text, out body);
			string type = headers.ContainsKey("Content-Type") ? headers["Content-Type"] : "text/plain";
			if (type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
			{
				string[] parts = body.Split(new string[] { "--" + Regex.Match(type, "boundary=\"?([^\";]+)", RegexOptions.IgnoreCase).Groups[1].Value }, StringSplitOptions.None);
				for (int p = 1; p < parts.Length && !parts[p].StartsWith("--"); p++)
				{
					string part = TextBody(parts[p].StartsWith("\r\n") ? parts[p].Substring(2) : parts[p]);
					if (part != null)
						return part;
				}
				return null;
			}
			if (!type.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
				return null;
			string encoding = headers.ContainsKey("Content-Transfer-Encoding") ? headers["Content-Transfer-Encoding"].ToLower() : "";
			byte[] bytes;
			if (encoding == "base64")
				bytes = Convert.FromBase64String(body);
			else if (encoding == "quoted-printable")
			{
				MemoryStream decoded = new MemoryStream();
				string s = body.Replace("=\r\n", "");
				for (int k = 0; k < s.Length; k++)
					if (s[k] == '=' && k + 2 < s.Length && Uri.IsHexDigit(s[k + 1]) && Uri.IsHexDigit(s[k + 2]))
					{
						decoded.WriteByte(Convert.ToByte(s.Substring(k + 1, 2), 16));
						k += 2;
					}
					else
						decoded.WriteByte((byte)s[k]);
				bytes = decoded.ToArray();
			}
			else
				bytes = Store.Raw.GetBytes(body);
			string charset = Regex.Match(type, "charset=\"?([^\";]+)", RegexOptions.IgnoreCase).Groups[1].Value;
			return Encoding.GetEncoding(charset != "" ? charset : "us-ascii").GetString(bytes);
		}
	}
}
