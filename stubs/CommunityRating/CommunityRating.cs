// Replaces the community rating COM object "PellaLor.Filter" that CommunityFilter calls: it keeps
// the votes cast on each message in a file beside this dll (CommunityVotes.txt, one "message hash
// vote" line per vote, so votes outlive the process) and scores a message from its votes.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PellaLor.Stubs
{
	[ProgId("PellaLor.Filter")]
	public class CommunityRating
	{
		static readonly string VotesFile = Path.Combine(Path.GetDirectoryName(typeof(CommunityRating).Assembly.Location), "CommunityVotes.txt");

		// The sum of the votes cast on the message, kept within 0..100: one "block" vote
		// (+100) scores 100, an "unblock" (-100) takes it back.
		public int Score(string message, bool community)
		{
			string key = Key(message);
			int sum = 0;
			lock (typeof(CommunityRating))
			{
				if (File.Exists(VotesFile))
					foreach (string line in File.ReadAllLines(VotesFile))
						if (line.StartsWith(key + " ")) sum += int.Parse(line.Substring(key.Length + 1));
			}
			return Math.Max(0, Math.Min(100, sum));
		}

		public void Vote(string message, int votes)
		{
			lock (typeof(CommunityRating))
				File.AppendAllText(VotesFile, Key(message) + " " + votes + "\n");
		}

		// The same message text (line ends and surrounding blank lines aside) gives the same key.
		static string Key(string message)
		{
			byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(message.Replace("\r\n", "\n").Trim()));
			return BitConverter.ToString(hash).Replace("-", "");
		}
	}
}
