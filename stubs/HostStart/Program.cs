// The add-in's start with the stand-in host: it does the CAD host's part and no more. It registers
// the host as installed in a temporary folder for its drawing's version, with a schedule, starts
// the host's report service, opens a drawing as the host running as the BIM product, creates App,
// calls Initialize, and runs the command named on its command line (5D_NORMS_ABOUT by default)
// through its [CommandMethod]. The install and the service are removed when it ends.
using System;
using System.IO;
using System.Windows.Threading;
using CadStub;
using FenroNia.NanoVersionUtils;
using Gektor.Common.Utils;
using HostMgd.ApplicationServices;
using Nano5dAddIn;

internal static class Program
{
    private const string Version = "23.0";

    [STAThread]
    private static void Main(string[] args)
    {
        var root = Path.Combine(Path.GetTempPath(), "nano5d-start-" + Guid.NewGuid().ToString("N"));
        StandInHost.RegisterInstall(Version, Path.Combine(root, "product"), Path.Combine(root, "platform"));
        StandInHost.SetProductKey("MS" + ProductUtils.BIM_STRUCTURE_PRODUCT_NAME);
        var reportService = new ReportService();
        try
        {
            var drawing = new Drawing(Path.GetFullPath("model.dwg"), Version);
            drawing.Model.AddEntity(new BimElement("Стена").With("PART_TYPE", "Стены").With("PART_NAME", "Стена 200").With("LENGTH", "3000"));
            var product = ProductUtils.GetProductName();
            Write(ProductUtils.GetProductMainSpecificationsDirectory(drawing, product), "Стены", "<SpecificationProfile profile=\"Walls\" />");
            Write(ProductUtils.GetProductMainExportProfilesDirectory(drawing, product), "Walls",
                "<Report name=\"Walls\"><DatasetProfile><Dataset><Table caption=\"Стены\"><Fields>" +
                "<Field caption=\"Тип\" data=\"PART_NAME\" /><Field caption=\"Длина, мм\" data=\"LENGTH\" />" +
                "</Fields></Table></Dataset></DatasetProfile></Report>");
            Application.DocumentManager.Open(drawing);
            reportService.Start();

            new App().Initialize();
            Application.RunCommand(args.Length > 0 ? args[0] : "5D_NORMS_ABOUT");

            // The view mode's panel stays open after its command, as in the host. The commands
            // that the panel queues as it closes run before the dispatcher stops.
            if (App.ViewModeWin != null)
            {
                App.ViewModeWin.Closed += (sender, e) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.ApplicationIdle);
                Dispatcher.Run();
            }
        }
        finally
        {
            reportService.Stop();
            StandInHost.UnregisterInstall(Version);
            FileUtils.TryDeleteDirectory(root);
        }
    }

    private static void Write(string folder, string name, string xml)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name + ".xml"), xml);
    }
}
