/*
 * Starts the Eto.Forms desktop application and holds two test helpers. GenerateTestNetwork builds
 * a small graph, and TestFileIO saves it, loads it back, saves again and compares the two files
 * with an external tool to check that saving round-trips exactly. Main picks the UI platform from
 * the OS and opens MainForm on the file named by the first argument.
 */
using System;
using System.Diagnostics;

using Eto.Forms;
using Eto;

using GarsaNo;
namespace Sia
{
  public class Program
  {
    /// <summary>
    /// Root links to home through an empty-content node. Home links to good twice, once through
    /// "is" and once through that empty node, so both kinds of triple are written.
    /// </summary>
    public static Network GenerateTestNetwork()
    {
      Network network = new Network ();
      Node home = network.NewNode ("home");
      Node isTriple = network.NewNode ("");
      network.Root.AddChild (isTriple, home);
      Node is_ = network.NewNode ("is");
      Node good = network.NewNode ("good");
      home.AddChild (is_, good);
      home.AddChild (isTriple, good);
      return network;
    }

    public static void TestFileIO()
    {
      Network testNetwork = GenerateTestNetwork ();
      testNetwork.SaveAs ("test.sia");
      Network loadedNetwork = new Network ("test.sia");
      loadedNetwork.SaveAs ("test2.sia");
      String diff = "diff";
      if (System.Environment.OSVersion.Platform != PlatformID.Unix && 
        System.Environment.OSVersion.Platform != PlatformID.MacOSX)
      {
        diff = "fc";
      }
      // Both diff and fc exit with 0 when the files match, so any other exit code means the round
      // trip changed the file.
      if (SubProcess.Call (diff, "test.sia", "test2.sia") != 0)
      {
        throw new Exception ("Testing: sia files differ");
      }
    }

    [STAThread]
    public static void Main (String[] args)
    {
      Application app;
      if (System.Environment.OSVersion.Platform == PlatformID.MacOSX)
      {
        app = new Application (Eto.Platform.Detect);
      }
      else if (System.Environment.OSVersion.Platform == PlatformID.Unix)
      {
        // Trace output goes to the console only when DEBUG is exactly "true", and only on this
        // branch.
        String debug = System.Environment.GetEnvironmentVariable ("DEBUG");
        if (debug != null && debug == "true")
        {
          Trace.Listeners.Add (new TextWriterTraceListener (System.Console.Out));
        }
        app = new Application (Eto.Platforms.Gtk);
      }
      else
      {
        app = new Application (Eto.Platform.Detect);
      }
      // Stays empty when no argument is given.
      String fileName = "";
      if (args.Length > 0)
      {
        fileName = args [0];
      }
      app.Run (new MainForm (fileName));
    }
  }
}
