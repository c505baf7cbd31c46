// The add-in's start with the stand-in host: it does the CAD host's part and no more. It opens a
// drawing as the host running as the BIM product, creates App, calls Initialize, and runs the
// command named on its command line (5D_NORMS_ABOUT by default) through its [CommandMethod].
using System;
using System.IO;
using System.Windows.Threading;
using CadStub;
using FenroNia.NanoVersionUtils;
using HostMgd.ApplicationServices;
using Nano5dAddIn;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        StandInHost.SetProductKey("MS" + ProductUtils.BIM_STRUCTURE_PRODUCT_NAME);
        var drawing = new Drawing(Path.GetFullPath("model.dwg"), "23.0");
        drawing.Model.AddEntity(new BimElement("Стена").With("PART_TYPE", "Стены").With("LENGTH", "3000"));
        Application.DocumentManager.Open(drawing);

        new App().Initialize();
        Application.RunCommand(args.Length > 0 ? args[0] : "5D_NORMS_ABOUT");

        // The view mode's panel stays open after its command, as in the host.
        if (App.ViewModeWin != null)
        {
            App.ViewModeWin.Closed += (sender, e) => Dispatcher.CurrentDispatcher.InvokeShutdown();
            Dispatcher.Run();
        }
    }
}
