/*
 * Runs Program.Main as at start-up and captures what it writes to the console by swapping
 * Console.Out. The output begins with the window title and size, followed by each drawn text and
 * its position, the first being the node the window opens on.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Eto.GtkSharp;
using Sia;
using Xunit;

namespace Tests
{
	public class StartTests
	{
		static string Start(params string[] args)
		{
			Ui.Start();
			var output = new StringWriter();
			var stdout = Console.Out;
			Console.SetOut(output);
			try
			{
				Program.Main(args);
			}
			finally
			{
				// Restoring in finally keeps later tests from writing into this buffer when Main
				// throws.
				Console.SetOut(stdout);
			}
			return output.ToString();
		}

		[Fact]
		public void StartsOnTheHomeNodeOfASavedFile()
		{
			var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "doc.sia");
			Program.GenerateTestNetwork().SaveAs(file);
			var output = Start(file);
			Assert.StartsWith("window \"doc.sia - Sia\" 800x450\n\"home\" at 180.8,215.4\n", output);
			Assert.Contains("\"root\" at", output);
			Assert.Contains("\"good\" at", output);

			var network = new Network();
			// Root's link labelled home leads to start, and the window then opens on start.
			network.Root.AddChild(network.NewNode("home"), network.NewNode("start"));
			network.SaveAs(file);
			Assert.StartsWith("window \"doc.sia - Sia\" 800x450\n\"start\" at", Start(file));
		}

		[Fact]
		public void StartsOnANewDocumentWithoutAFile()
		{
			Assert.Equal("window \"Sia\" 800x450\n\"root\" at 180.8,215.4\n", Start());
		}

		[Fact]
		public void AFileThatIsNotADocumentGivesAnErrorAndANewDocument()
		{
			var file = Path.GetTempFileName();
			File.WriteAllText(file, "hello\n");
			// Text that is not a document gives an error line, and then the window for a new
			// document.
			Assert.Equal("Error opening document: Error opening document:\nCould not find start of data\nwindow \"Sia\" 800x450\n\"root\" at 180.8,215.4\n", Start(file));
		}

		[Fact]
		public void TestFileIORoundTripsTheTestNetwork()
		{
			var folder = Ui.InNewFolder(Program.TestFileIO);
			// TestFileIO writes test.sia and test2.sia into a new folder, and the two files must
			// have the same text.
			Assert.Equal(File.ReadAllText(Path.Combine(folder, "test.sia")), File.ReadAllText(Path.Combine(folder, "test2.sia")));
		}
	}
}
