// Does CorelDRAW's part and no more: one Corel application with one new document,
// the ValreVo bridge control created with it inside a WPF window.
using System;
using System.Windows;
using SyriRen;

namespace ValreVoBridgeExample
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Corel.Interop.VGCore.Application app = new Corel.Interop.VGCore.Application();
            app.CreateDocument();
            Window window = new Window { Title = "ValreVo", Content = new ValreVoBridgeHost(app) };
            new System.Windows.Application().Run(window);
        }
    }
}
