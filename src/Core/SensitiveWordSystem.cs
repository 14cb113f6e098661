/*
 * Loads sensitive words from text resource files into one table keyed by each word's first
 * character, then masks any match in an input string with asterisks. _Ready sets the static
 * Instance and fills the table, and FilterWord reads that table to return a masked copy without
 * changing its input.
 */
using Godot;
using System;
using System.Collections.Generic;
using SELVILOR.Misc;

namespace SELVILOR.Core
{
	public partial class SensitiveWordSystem : Node
	{
        public static SensitiveWordSystem Instance { get; private set; }

        /// <summary>
        /// Buckets words by first character so FilterWord tests only words that can start at the
        /// current position; each bucket keeps load order, duplicates included.
        /// </summary>
        private Dictionary<char, List<string>> dictWords = new Dictionary<char, List<string>>();

        private List<string> listFilePath = new List<string>()
		{
			"res://SensitiveWord/guanggao.txt",
            "res://SensitiveWord/junhuo.txt",
            "res://SensitiveWord/seqing.txt",
            "res://SensitiveWord/zhenzhi.txt",
        };

        public override void _Ready()
        {
			System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
			sw.Start();
            Instance = this;
            InitWords();
			sw.Stop();

            Log.Debug($"[SensitiveWordSystem] ready time: {sw.ElapsedMilliseconds} ms");
		}

        public override void _Process(double delta)
        {

        }

		private void InitWords()
		{
			dictWords.Clear();
			for (int i = 0; i < listFilePath.Count; i++)
			{
				string filePath = listFilePath[i];
				using FileAccess fileAccess = FileAccess.Open(filePath, FileAccess.ModeFlags.Read);
				if (fileAccess != null)
				{
					string strText = fileAccess.GetAsText();
					string[] strWords = strText.Split('\n');
					for (int j = 0; j < strWords.Length; j++)
					{
						string strWord = strWords[j];

						// Only the text before the first comma on a line becomes the word, so
						// "abc,2" adds "abc"; an empty line gives an empty string that AddWord
						// drops.
						string newSensitiveWord = strWord.Split(',')[0];
						AddWord(newSensitiveWord);
					}
				}
			}
		}

		private void AddWord(string newWord)
		{
			if (string.IsNullOrEmpty(newWord))
				return;
			char firstChar = newWord[0];
			if (dictWords.TryGetValue(firstChar, out var list))
			{
				list.Add(newWord);
			}
			else
			{
				list = new List<string>();
				list.Add(newWord);
				dictWords.Add(firstChar, list);
			}
		}

		public string FilterWord(string originWord)
		{
			if (string.IsNullOrEmpty(originWord))
				return string.Empty;

			// Masks go into this copy so that matching keeps reading the unmasked originWord.
			Span<char> chars = originWord.ToCharArray();
			for (int i = 0; i < originWord.Length; i++)
			{
				char firstChar = originWord[i];
				if (dictWords.TryGetValue(firstChar, out var listWords))
				{
					for (int j = 0; j < listWords.Count; j++)
					{
						string strWord = listWords[j];
						if (i + strWord.Length > originWord.Length)
							continue;

						bool bNotEq = false;
						for (int k = 0; k < strWord.Length; k++)
						{
							if (originWord[i + k] != strWord[k])
							{
								bNotEq = true;
							}
						}

						// The first matching word in bucket order is used, even when a longer word
						// also matches here.
						if (!bNotEq)
						{
							for (int k = 0; k < strWord.Length; k++)
							{
								chars[i + k] = '*';
							}

							// Skips the masked span so it is not matched again; with the loop's
							// increment, i lands just past the word, e.g. "ab" found at i=3 masks
							// 3..4, sets i to 4, and the next pass starts at 5.
							i += strWord.Length - 1;
							break;
						}
					}
				}
			}

			return new string(chars);
		}
	}
}
