/*
 * Reflows Shift-JIS script text so that each printed line fits a pixel width. Main first reads
 * per-character pixel widths from the letter_widths table in a source file. It then walks every
 * file under the input directory, buffering runs of text lines and copying meta lines (starting
 * with <, / or #), blank lines and lone \n markers straight through. When a buffered run ends,
 * Format word-wraps it using GetCurWidth, and the result is written to the mirrored path under the
 * output directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace yarudora_psp_formatter
{
	class Program
	{

		/// <summary>
		/// Sums the pixel widths of the characters, skipping real newlines and counting unknown
		/// characters as 16; "ab" with a=6 and b=7 gives 13.
		/// </summary>
		static int GetCurWidth(string line, Dictionary<string, int> widths)
		{
			int w_width = 0;
			foreach (char c in line)
			{
				if (c == '\n')
					continue;
				//HACK: the max width will be 16 pixels anyway so just use that.
				else if (widths.ContainsKey(c.ToString()))
					w_width += widths[c.ToString()];
				else
					w_width += 16;
			}

			return w_width;
		}

		static string Format(string line, int max_len, Dictionary<string, int> widths)
		{
			string out_line = "";

			// Literal \n markers are dropped, and literal \r markers split the text into
			// paragraphs that are each wrapped separately.
			var lines = line.Replace("\\n", "").Split(new string[] { "\\r" }, StringSplitOptions.RemoveEmptyEntries);
			for (int j = 0; j < lines.Length; j++)
			{
				var words = lines[j].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

				string nl = "";

				for (int i = 0; i < words.Length; i++)
				{
					// An empty line always accepts the word, so a word wider than max_len still
					// gets a line of its own. The trailing space counts toward the width, and the
					// test is strictly less-than.
					if (nl.Length == 0 || GetCurWidth(nl + words[i] + " ", widths) < max_len)
					{
						nl += words[i] + " ";
					}
					else
					{
						// A break is written as a literal \n marker plus a real newline, and real
						// newlines inside the text also become markers.
						out_line += nl.Replace("\n", "\\n").Trim() + "\\n\n";
						nl = words[i] + " ";
					}

				}

				out_line += nl.Replace("\n", "\\n").Trim();
				if (j + 1 != lines.Length)
					out_line += "\\n\n";
			}

			return out_line.Trim();
		}

		static void Main(string[] args)
		{
			//Usage : yarudora_fix {input_dir} {output_dir} {psp_src} {line_width}
			string in_dir = args[0];
			string out_dir = args[1];
			string psp_src = args[2];
			int text_width = int.Parse(args[3]);
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

			//get letter widths
			//warning: this is maybe superfragilel
			Dictionary<string, int> widths = new Dictionary<string, int>();
			{
				string[] lines = File.ReadAllLines(psp_src);
				for (int i = 0; i < lines.Length; i++)
				{
					if (lines[i].Contains("letter_widths"))
					{
						// After the label, every later line containing ".db" and ";" up to the end
						// of the file is read. The width is the second space-separated field and
						// the name is the third; an empty name stands for the space character.
						for (int j = i; j < lines.Length; j++)
						{
							if (lines[j].Contains(".db") && lines[j].Contains(";"))
							{
								string[] ar = lines[j].Split(' ');
								int wid = int.Parse(ar[1]);
								string name = ar[2].Replace(";", "");
								if (name == "")
									name = " ";

								widths[name] = wid;

							}

						}
						break;
					}
				}
			}

			//get script files
			string[]	files = Directory.GetFiles(in_dir, "*", SearchOption.AllDirectories);
			foreach (string file in files)
			{
				string[] lines = File.ReadAllLines(file, Encoding.GetEncoding("SJIS"));
				// The output path keeps whatever follows in_dir in the file path, so in_dir must
				// be the exact prefix that GetFiles returns.
				string out_file = out_dir + file.Substring(in_dir.Length);
				string out_sub_dir = Path.GetDirectoryName(out_file);
				if (!string.IsNullOrEmpty(out_sub_dir))
					Directory.CreateDirectory(out_sub_dir);
				StreamWriter writer = new StreamWriter(out_file, false, Encoding.GetEncoding("SJIS"));

				bool speaking = false;
				string text = "";
				for (int i = 0; i < lines.Length; i++)
				{
					if (lines[i].Length > 0)
					{
						//meta line or a line that is only the \n marker. copy and move on
						if (lines[i].IndexOf("<") == 0 || lines[i].IndexOf("/") == 0 || (lines[i].IndexOf("#") == 0) || lines[i] == "\\n")
						{
							if (text.Length > 0)
							{
								// Inside dialogue, the prepended newline becomes a leading \n
								// marker in Format's output.
								if (speaking && text.IndexOf("\\n") != 0)
									text = "\n" + text;

								string new_text = Format(text, text_width, widths);
								writer.Write(new_text + "\n");
								text = "";
							}
							writer.Write(lines[i] + "\n");
						}
						else
						{
							//normal line. add to char buffer
							text += lines[i].Trim() + " ";
						}
					}
					else
					{
						//blank line, we might have text...
						if (text.Length > 0)
						{
							if (speaking && text.IndexOf("\\n") != 0)
								text = "\n" + text;

							string new_text = Format(text, text_width, widths);
							writer.Write(new_text + "\n");
							text = "";
						}
						writer.Write(lines[i] + "\n");
					}



					// The flag follows the line two above the current one. A line with both an
					// opening and a closing bracket leaves it false.
					if (i > 1 && (lines[i - 2].Contains("「") || lines[i - 2].Contains("『")))
						speaking = true;

					if (i > 1 && (lines[i - 2].Contains("」") || lines[i - 2].Contains("』")))
						speaking = false;

				}

				// Text left over at the end of the file is flushed without the dialogue prefix.
				if (text.Length > 0)
				{
					string new_text = Format(text, text_width, widths);
					writer.Write(new_text + "\n");
					text = "";
				}

				writer.Close();
			}


		}
	}
}
