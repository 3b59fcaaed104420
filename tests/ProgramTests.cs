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

		// Writes the script's bytes as in/sub/script.txt, runs the program's entry point on it and
		// checks that out/sub/script.txt holds the expected bytes.
		static void AssertFormats(string script, int line_width, string expected)
		{
			string root = Directory.CreateTempSubdirectory().FullName;
			string in_dir = Path.Combine(root, "in");
			string out_dir = Path.Combine(root, "out");
			string psp_src = Path.Combine(root, "font.asm");
			Directory.CreateDirectory(Path.Combine(in_dir, "sub"));
			File.WriteAllText(psp_src, psp_text);
			File.WriteAllBytes(Path.Combine(in_dir, "sub", "script.txt"), Encoding.Latin1.GetBytes(script));

			string[] args = { in_dir, out_dir, psp_src, line_width.ToString() };
			Assembly.Load("Program").EntryPoint.Invoke(null, new object[] { args });

			Assert.Equal(Encoding.Latin1.GetBytes(expected), File.ReadAllBytes(Path.Combine(out_dir, "sub", "script.txt")));
			Directory.Delete(root, true);
		}

		[Fact]
		public void WrapsTextBetweenCopiedMetaAndBlankLines()
		{
			// "ab あ " is 36 pixels wide by the table and fits in 40; the next word wraps.
			AssertFormats(
				"<scene 1>\nab " + a_sjis + "\naa\n# note\n\naaa\n/end\n", 40,
				"<scene 1>\nab " + a_sjis + "\\n\naa\n# note\n\naaa\n/end\n");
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
