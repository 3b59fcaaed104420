using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace yarudora_psp_formatter.Tests
{
	public class ProgramTests
	{
		// A psp source whose letter_widths table gives the space 4 pixels, a and b 8, and あ 12.
		const string psp_text = "; font\nletter_widths:\n.db 4 ; \n.db 8 ;a\n.db 8 ;b\n.db 12 ;あ\n";

		// あ in Shift-JIS, as the two Latin-1 characters whose codes are its bytes. The tests spell
		// the Shift-JIS bytes this way so that only the program itself registers the code pages.
		const string a_sjis = "\u0082\u00a0";

		// Writes the script's bytes as in/sub/opening.txt, runs the program's entry point on it with
		// the folders given relative to the current one, as a user types them, and checks that
		// out/sub/opening.txt holds the expected bytes. The file name holds "in" too, so only the
		// input folder's prefix may be replaced to make the output path.
		static void AssertFormats(string script, int line_width, string expected)
		{
			string root = Directory.CreateTempSubdirectory().FullName;
			Directory.SetCurrentDirectory(root);
			Directory.CreateDirectory(Path.Combine("in", "sub"));
			File.WriteAllText("font.asm", psp_text);
			File.WriteAllBytes(Path.Combine("in", "sub", "opening.txt"), Encoding.Latin1.GetBytes(script));

			string[] args = { "in", "out", "font.asm", line_width.ToString() };
			Assembly.Load("Program").EntryPoint.Invoke(null, new object[] { args });

			Assert.Equal(Encoding.Latin1.GetBytes(expected), File.ReadAllBytes(Path.Combine("out", "sub", "opening.txt")));
			Directory.Delete(root, true);
		}

		[Fact]
		public void WrapsTextBetweenCopiedMetaAndBlankLines()
		{
			// "ab あ " is 36 pixels wide by the table and fits in 40; the next word wraps. A line that
			// is only the \n marker is copied after the text buffered before it.
			AssertFormats(
				"<scene 1>\nab " + a_sjis + "\naa\n# note\n\naaa\n\\n\n/end\n", 40,
				"<scene 1>\nab " + a_sjis + "\\n\naa\n# note\n\naaa\n\\n\n/end\n");
		}

		[Fact]
		public void WrapRules()
		{
			// x is not in the table and counts 16 pixels; "aa bb " is exactly 40 pixels wide and
			// wraps; a literal \r splits paragraphs.
			AssertFormats(
				"xx a\n\naa bb\n\na\\rb\n", 40,
				"xx\\n\na\n\naa\\n\nbb\n\na\\n\nb\n");
		}
	}
}
