/*
 * Tests that read, write, save and print Sia documents. xUnit makes a new instance per test, so
 * each test gets its own temporary Folder. Files are built by hand, either as a JSON "Sia
 * Document" object or as the older binary Sia v1 form written by SiaV1, and the tests check what
 * is read back through the window's texts or through the JSON that SaveToBytes writes. Other tests
 * drive New, Open, Save, Save As, Print and Quit and check the questions asked and the files left
 * on disk.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Eto.Forms;
using Sia;
using Xunit;

namespace Tests
{
	public class DocumentTests
	{
		string Folder = Directory.CreateTempSubdirectory().FullName;

		string PathOf(string name) => Path.Combine(Folder, name);

		/// <summary>
		/// Writes the generated test network to the named file in this test's folder and returns
		/// that full path.
		/// </summary>
		string SaveTestNetwork(string name)
		{
			Program.GenerateTestNetwork().SaveAs(PathOf(name));
			return PathOf(name);
		}

		/// <summary>
		/// The network as the UTF-8 text that SaveToBytes gives, so tests can assert on its JSON.
		/// </summary>
		static string Written(Network network) => Encoding.UTF8.GetString(network.SaveToBytes());

		/// <summary>
		/// Reading must fail. Any exception type is accepted and its message returned, so tests
		/// compare only error texts.
		/// </summary>
		static string ReadError(string text)
		{
			var error = Assert.ThrowsAny<Exception>(() => new Network(new MemoryStream(Encoding.UTF8.GetBytes(text)), ""));
			return error.Message;
		}

		/// <summary>
		/// A Sia v1 file: little-endian chunks, the header, concepts (-1 is root), child links
		/// (label and child the same for a plain link), parent link refs and the end.
		/// </summary>
		static byte[] SiaV1(int version = 3)
		{
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream);
			// A concept chunk: tag 1, the id, then the UTF-8 byte count ahead of the bytes. The
			// length is counted in bytes, not characters, so "é" counts as 2.
			void Concept(int id, string content)
			{
				writer.Write(1);
				writer.Write(id);
				writer.Write(Encoding.UTF8.GetByteCount(content));
				writer.Write(Encoding.UTF8.GetBytes(content));
			}
			// The header chunk: tag -1, then the magic text with no length prefix, then the
			// version, which the reader requires to be 3.
			writer.Write(-1);
			writer.Write(Encoding.UTF8.GetBytes("Sia Network."));
			writer.Write(version);
			Concept(-1, "root");
			Concept(0, "home");
			Concept(3, "colour");
			Concept(5, "blue");
			// Tag 2 chunks are child links: root's plain link to home, then home's link to blue
			// under the label colour.
			writer.Write(2);
			// BitConverter uses the host's byte order, so these ints match BinaryWriter's
			// little-endian ones only on a little-endian host.
			writer.Write(new[] { -1, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray());
			writer.Write(2);
			writer.Write(new[] { 0, 3, 5 }.SelectMany(BitConverter.GetBytes).ToArray());
			// Tag 4 is a parent link ref that names the same home, colour, blue link again.
			writer.Write(4);
			writer.Write(new[] { 0, 3, 5 }.SelectMany(BitConverter.GetBytes).ToArray());
			// Tag 0 ends the data.
			writer.Write(0);
			return stream.ToArray();
		}

		[Fact]
		public void OpensTheSavedPageABareObjectAndTheSiaV1Form()
		{
			// One window opens three files in turn: the saved page, a bare JSON object and the v1
			// binary.
			var form = SiaUi.Form();
			var page = SaveTestNetwork("page.sia");
			var bare = PathOf("bare.sia");
			// A bare object with no page around it, whose single triple has no fourth value.
			File.WriteAllText(bare, "{\"file\":\"Sia Document\",\"version\":5,\"nodes\":[[0,\"root\"],[1,\"\"],[2,\"x\"]],\"triples\":[[0,1,2]]}");
			var v1 = PathOf("v1.sia");
			File.WriteAllBytes(v1, SiaV1());

			Ui.Answer(Ui.PickFile(page));
			form.Click("&File", "&Open");
			Assert.Equal("page.sia - Sia", form.Title);
			// good appears twice: once as the child of the "is" link and once as a plain child of
			// home, as the saved page test below also shows.
			Assert.Equal(new[] { "home", "is", "good", "good", "root" }, form.Texts());

			Ui.Answer(Ui.PickFile(bare));
			form.Click("&File", "&Open");
			Assert.Equal("bare.sia - Sia", form.Title);
			Assert.Equal(new[] { "root", "x" }, form.Texts());

			Ui.Answer(Ui.Reply(DialogResult.No), Ui.PickFile(v1));
			form.Click("&File", "&Open");
			Assert.Equal(new[] { "home", "colour", "blue", "root" }, form.Texts());
		}

		[Fact]
		public void TheSiaV1IdsAreShiftedAndItsPlainLinksGetTheEmptyLabel()
		{
			// The expected JSON shows the v1 ids shifted: root's -1 becomes 0, the empty label
			// takes 1, and every other id x becomes x+2, so home goes 0→2, colour 3→5 and blue
			// 5→7.
			var network = new Network(new MemoryStream(SiaV1()), "");
			Assert.Contains("\"nodes\":[[1,\"\"],[0,\"root\"],[2,\"home\"],[5,\"colour\"],[7,\"blue\"]],\"triples\":[[0,1,2,0],[2,5,7,0]]}", Written(network));
			// Only version 3 of the v1 header is accepted.
			Assert.Equal("Invalid version 2 in header, must be 3", Assert.ThrowsAny<Exception>(() => new Network(new MemoryStream(SiaV1(2)), "")).Message);
		}

		[Fact]
		public void TheFourthValueOfATripleIsItsPlaceAmongTheChildsParents()
		{
			const string head = "{\"file\":\"Sia Document\",\"version\":5,\"nodes\":[[0,\"root\"],[1,\"\"],[2,\"x\"],[3,\"y\"]],\"triples\":";
			// x gets two parents, with places 1 and 0, and root's link to y has no fourth value.
			// The expected output groups the triples by parent, root's first, and writes y's
			// missing place as 0.
			var network = new Network(new MemoryStream(Encoding.UTF8.GetBytes(head + "[[0,1,2,1],[3,1,2,0],[0,1,3]]}")), "");
			Assert.Contains("\"triples\":[[0,1,2,1],[0,1,3,0],[3,1,2,0]]}", Written(network));
		}

		[Fact]
		public void ReadingErrorsSayWhatIsWrong()
		{
			const string nodes = "\"nodes\":[[0,\"root\"],[1,\"\"]],";
			// Each broken input must fail with its own message: a wrong file type, a version above
			// 5, a repeated id, no node 0, a triple naming an unknown node (version 4 is still
			// read), and text where no data start is found.
			Assert.Equal("Expected file type 'Sia Document' not 'Notes'", ReadError("{\"file\":\"Notes\",\"version\":5," + nodes + "\"triples\":[]}"));
			Assert.Equal("You need a newer version is Sia to read this file", ReadError("{\"file\":\"Sia Document\",\"version\":6," + nodes + "\"triples\":[]}"));
			Assert.Equal("Duplidate node id 1", ReadError("{\"file\":\"Sia Document\",\"version\":5,\"nodes\":[[0,\"root\"],[1,\"\"],[1,\"x\"]],\"triples\":[]}"));
			Assert.Equal("No root node (id = 0)", ReadError("{\"file\":\"Sia Document\",\"version\":5,\"nodes\":[[1,\"\"]],\"triples\":[]}"));
			Assert.Equal("Invalid child Node id 9", ReadError("{\"file\":\"Sia Document\",\"version\":4," + nodes + "\"triples\":[[0,1,9]]}"));
			Assert.Equal("Could not find start of data", ReadError("<html>\n</html>\n"));
		}

		[Fact]
		public void SaveWritesThePageThroughATmpFileAndSaveAsRetitles() => Ui.InNewFolder(() =>
		{
			const string file = "doc.sia";
			Program.GenerateTestNetwork().SaveAs(file);
			var form = SiaUi.Form(file);
			form.Paste("home", "pasted");
			form.Click("&File", "&Save");
			Assert.Contains("[[0,\"root\"],[1,\"home\"],[2,\"\"],[3,\"is\"],[4,\"good\"],[5,\"pasted\"]]", File.ReadAllText(file));
			// Saving goes through doc.sia.tmp, which must be gone once the save is done.
			Assert.False(File.Exists(file + ".tmp"));

			form.Paste("home", "lost");
			// A directory named doc.sia.tmp blocks the temporary file, so this Save must fail with
			// a message and leave "lost" out of doc.sia.
			Directory.CreateDirectory(file + ".tmp");
			Ui.Answer(Ui.Reply(DialogResult.Ok));
			form.Click("&File", "&Save");
			Assert.StartsWith("Error saving document:\n", (string)Ui.Asked.Single());
			Assert.DoesNotContain("lost", File.ReadAllText(file));
			Directory.Delete(file + ".tmp");

			var other = PathOf("other.sia");
			// Save As must open its dialog in the current folder before the other file is picked.
			Ui.Answer(dialog =>
			{
				Assert.Equal(new Uri(Environment.CurrentDirectory), ((SaveFileDialog)dialog).Directory);
				return Ui.PickFile(other)(dialog);
			});
			form.Click("&File", "Save &As");
			Assert.Equal("other.sia - Sia", form.Title);
			// The unsaved "lost" paste must reach the file chosen in Save As.
			Assert.Contains("lost", File.ReadAllText(other));
		});

		[Fact]
		public void SaveOfAnUnnamedDocumentAsksForAName()
		{
			var form = SiaUi.Form();
			form.Paste("root", "first");
			var file = PathOf("named.sia");
			Ui.Answer(Ui.PickFile(file));
			form.Click("&File", "&Save");
			// Saving a document that has no file name shows a SaveFileDialog and asks nothing
			// else.
			Assert.IsType<SaveFileDialog>(Ui.Asked.Single());
			Assert.Equal("named.sia - Sia", form.Title);
			Assert.Contains("first", File.ReadAllText(file));
		}

		[Fact]
		public void NewOpenAndExitAskAboutUnsavedChanges()
		{
			var file = SaveTestNetwork("doc.sia");
			var form = SiaUi.Form(file);
			bool closed = false;
			form.Closed += (s, e) => closed = true;

			// No answers are given at all: New on an unchanged document must ask nothing.
			Ui.Answer();
			form.Click("&File", "&New");
			Assert.Empty(Ui.Asked);
			Assert.Equal("Sia", form.Title);

			form.Paste("root", "unnamed");
			// Yes to saving the changed unnamed document brings a save dialog, which picks
			// saved.sia; the open dialog then picks doc.sia.
			Ui.Answer(Ui.Reply(DialogResult.Yes), Ui.PickFile(PathOf("saved.sia")), Ui.PickFile(file));
			form.Click("&File", "&Open");
			Assert.Equal("Save changed document?", Ui.Asked[0]);
			Assert.Contains("unnamed", File.ReadAllText(PathOf("saved.sia")));
			Assert.Equal("doc.sia - Sia", form.Title);

			form.Paste("home", "kept");
			// Cancel on the save question stops Quit: the window stays open and the change is
			// kept.
			Ui.Answer(Ui.Reply(DialogResult.Cancel));
			form.Menu.QuitItem.PerformClick();
			Assert.Equal("Save changed document '" + file + "'?", Ui.Asked.Single());
			Assert.False(closed);
			Assert.Contains("kept", form.Texts());

			// With doc.sia.tmp blocking the save, New and Quit must each report the error and then
			// do nothing. The four answers are Yes and Ok for New, then Yes and Ok for Quit.
			Directory.CreateDirectory(file + ".tmp");
			Ui.Answer(Ui.Reply(DialogResult.Yes), Ui.Reply(DialogResult.Ok), Ui.Reply(DialogResult.Yes), Ui.Reply(DialogResult.Ok));
			form.Click("&File", "&New");
			Assert.StartsWith("Error creating new document:", (string)Ui.Asked[1]);
			form.Menu.QuitItem.PerformClick();
			Assert.StartsWith("Error saving document:", (string)Ui.Asked[3]);
			Assert.False(closed);
			Assert.Contains("kept", form.Texts());
			Directory.Delete(file + ".tmp");

			// With the block removed, Yes saves "kept" to doc.sia before New leaves only root.
			Ui.Answer(Ui.Reply(DialogResult.Yes));
			form.Click("&File", "&New");
			Assert.Contains("kept", File.ReadAllText(file));
			Assert.Equal(new[] { "root" }, form.Texts());

			form.Paste("root", "dropped");
			// No discards the change and lets Quit close the window without saving.
			Ui.Answer(Ui.Reply(DialogResult.No));
			form.Menu.QuitItem.PerformClick();
			Assert.True(closed);
			Assert.DoesNotContain("dropped", File.ReadAllText(file));
		}

		[Fact]
		public void AnUnreadableFileOnOpenLeavesTheCurrentDocument()
		{
			var file = SaveTestNetwork("doc.sia");
			var form = SiaUi.Form(file);
			var bad = PathOf("bad.sia");
			// A header with version 9 and no nodes; Open must report it and keep doc.sia as the
			// open document.
			File.WriteAllText(bad, "{\"file\":\"Sia Document\",\"version\":9}");
			Ui.Answer(Ui.PickFile(bad), Ui.Reply(DialogResult.Ok));
			form.Click("&File", "&Open");
			Assert.Equal("Error opening document:\nYou need a newer version is Sia to read this file", Ui.Asked[1]);
			Assert.Equal("doc.sia - Sia", form.Title);
			Assert.Contains("home", form.Texts());
		}

		[Fact]
		public void TheSavedPageListsEveryNodeWithItsLinks()
		{
			var network = Program.GenerateTestNetwork();
			network.NewNode("say \"hi\"");
			network.SaveAs(PathOf("page.sia"));
			var page = File.ReadAllText(PathOf("page.sia"));
			// Cuts out the text between <script> and </script>; 8 is the length of "<script>".
			var script = page.Substring(page.IndexOf("<script>") + 8, page.IndexOf("</script>") - page.IndexOf("<script>") - 8);
			// The script is run under node with a document whose writeln prints to the console, so
			// the lines it would write into the page are read from stdout.
			File.WriteAllText(PathOf("page.js"), "var document = { writeln: function (line) { console.log(line) } }\n" + script);
			var node = Process.Start(new ProcessStartInfo("node", PathOf("page.js")) { RedirectStandardOutput = true });
			var output = node.StandardOutput.ReadToEnd();
			node.WaitForExit();
			// The expected output is a link to root, then one list entry per node with its links.
			// A labelled link shows as label → child and a plain link as the child alone, the
			// empty label node has empty text, and quotes in content are HTML-escaped.
			Assert.Equal(string.Join("\n",
				"<a href=#0>root</a><br>", "<ul>",
				"<li><a name=0>root</a>", "<ul>", "<a href=#1>home</a><br>", "</ul>", "</li>",
				"<li><a name=1>home</a>", "<ul>", "<a href=#3>is</a> → <a href=#4>good</a><br>", "<a href=#4>good</a><br>", "</ul>", "</li>",
				"<li><a name=2></a>", "<ul>", "</ul>", "</li>",
				"<li><a name=3>is</a>", "<ul>", "</ul>", "</li>",
				"<li><a name=4>good</a>", "<ul>", "</ul>", "</li>",
				"<li><a name=5>say &quot;hi&quot;</a>", "<ul>", "</ul>", "</li>",
				"</ul>", ""), output);
		}

		[Fact]
		public void PageSetupKeepsTheOrientationAndPrintPaintsOnePage()
		{
			var form = SiaUi.Form(SaveTestNetwork("doc.sia"));
			// Page Setup's single RadioButtonList is keyed by orientation name.
			Ui.Answer(dialog =>
			{
				((Dialog)dialog).Children.OfType<RadioButtonList>().Single().SelectedKey = "Landscape";
				Ui.Press((Dialog)dialog, "Ok");
				return DialogResult.Ok;
			});
			form.Click("&File", "Page Set&up");
			Assert.Equal(PageOrientation.Landscape, Config.PrintSettings.Orientation);

			Ui.Answer(dialog =>
			{
				Assert.Equal("Landscape", ((Dialog)dialog).Children.OfType<RadioButtonList>().Single().SelectedKey);
				((Dialog)dialog).Children.OfType<RadioButtonList>().Single().SelectedKey = "Portrait";
				// Choosing Portrait but pressing Cancel must leave Config.PrintSettings in
				// Landscape.
				Ui.Press((Dialog)dialog, "Cancel");
				return DialogResult.Cancel;
			});
			form.Click("&File", "Page Set&up");
			Assert.Equal(PageOrientation.Landscape, Config.PrintSettings.Orientation);

			// Drawn is a static list shared by all drawing, so it is cleared first and holds only
			// the printed page's texts.
			Eto.GtkSharp.Platform.Drawn.Clear();
			Ui.Answer(Ui.Reply(DialogResult.Ok));
			form.Click("&File", "&Print");
			Assert.IsType<PrintDialog>(Ui.Asked.Single());
			// The page is painted in landscape, so home is drawn at 190.8,287.9 there, while a
			// paint of the window puts it at 180.8,215.4.
			Assert.Contains("\"home\" at 190.8,287.9", Eto.GtkSharp.Platform.Drawn);
			Assert.Contains("\"home\" at 180.8,215.4", form.Paint());
		}

		[Fact]
		public void AboutShowsItsTextsTheAccreditationAndOpensTheLink()
		{
			var form = SiaUi.Form();
			// A fake xdg-open is put first on PATH. It writes the URL it gets into a file named
			// opened next to itself, so the opening of the link can be checked without a browser.
			var bin = Directory.CreateDirectory(PathOf("bin")).FullName;
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/opened\"\n");
			// The script needs the execute bit to be run as a program.
			File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
			var path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				Ui.Answer(dialog =>
				{
					var about = (Dialog)dialog;
					Assert.Equal("About Sia", about.Title);
					// The two labels are the program name and a second label with version, years
					// and author, each text starting with a line break.
					Assert.Equal(new[] { "\nSia", "\nv2.0\n© 2001–2016\nAlex Carter\n" }, about.Children.OfType<Label>().Select(label => label.Text));
					Ui.Press(about, "Legal...");
					var link = about.Children.OfType<LinkButton>().Single();
					Ui.Callback<LinkButton.ICallback>(link).OnClick(link, EventArgs.Empty);
					Ui.Press(about, "Ok");
					return DialogResult.Ok;
				}, Ui.Reply(DialogResult.Ok));
				form.Menu.AboutItem.PerformClick();
			}
			finally
			{
				// PATH is put back even when an assert inside the dialog answer throws.
				Environment.SetEnvironmentVariable("PATH", path);
			}
			// The legal text is the second thing asked and is answered by the second Ok.
			Assert.Equal("Some icons © VisualPharm.\nhttp://www.visualpharm.com", Ui.Asked[1]);
			// The link is opened by another process, so the test polls for the file up to 50
			// times, 100 ms apart, about five seconds in all.
			for (int i = 0; i < 50 && !File.Exists(Path.Combine(bin, "opened")); i++)
				System.Threading.Thread.Sleep(100);
			Assert.Equal("http://software.example/sia\n", File.ReadAllText(Path.Combine(bin, "opened")));
		}
	}
}
