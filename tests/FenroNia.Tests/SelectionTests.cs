/*
 * Checks that a text file of handles becomes the current selection in the open drawing.
 */
using System.IO;
using HostMgd.ApplicationServices;
using Nano5dAddIn.Utils;
using Xunit;

namespace FenroNia.Tests
{
    public class SelectionTests
    {
        [Fact]
        public void SelectEntitiesFromFile_SelectsTheListedHandles()
        {
            var drawing = StandIn.NewDrawing();
            var a = drawing.Model.AddEntity(StandIn.Wall());
            var b = drawing.Model.AddEntity(StandIn.Wall());
            drawing.Model.AddEntity(StandIn.Wall());
            var path = Path.Combine(StandIn.Root, "handles.txt");
            // Each line holds a handle, then '#' and a label. Leading spaces and spaces around '#'
            // are accepted. The line "Стена" matches no handle and adds nothing, and the third
            // wall is not listed.
            File.WriteAllText(path, a.Handle + "#Стена\n " + b.Handle + " # Стена\nСтена\n");
            // The drawing is opened so SelectionUtils has an active document. It is closed in
            // finally so that no other test inherits it.
            Application.DocumentManager.Open(drawing);
            try
            {
                Assert.True(SelectionUtils.SelectEntitiesFromFile(path));

                Assert.Equal(new[] { a.Handle, b.Handle }, SelectionUtils.GetCurrentSelectionHandles());
            }
            finally
            {
                Application.DocumentManager.Close();
            }
        }
    }
}
