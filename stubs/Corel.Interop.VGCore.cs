// Stand-in for CorelDRAW's interop assembly Corel.Interop.VGCore, which is not on NuGet.
// It holds only what the ValreVo bridge binds to, as plain values and lists: no drawing engine, no SVG parser.
// Inside CorelDRAW, CorelDRAW's own Corel.Interop.VGCore replaces it.
using System.Collections;
using System.Collections.Generic;

namespace Corel.Interop.VGCore
{
    /// <summary>
    /// Imitates the CorelDRAW object model with plain values and lists: documents activate on
    /// creation, units convert through millimetre factors, and controls are bare objects.
    /// </summary>
    public enum cdrUnit
    {
        cdrTenthMicron,
        cdrInch,
        cdrMillimeter
    }

    public enum cdrFilter
    {
        cdrSVG
    }

    public enum cdrShapeType
    {
        cdrNoShape
    }

    public enum cdrCommandCheckState
    {
        cdrCommandUnchecked
    }

    public delegate void PluginCommandHandler(string commandId);

    public delegate void UpdatePluginCommandHandler(string commandId, ref bool enabled, ref cdrCommandCheckState checkState);

    public class Application
    {
#pragma warning disable CS0067 // CorelDRAW's command UI raises these; this stand-in has none.
        public event PluginCommandHandler OnPluginCommand;

        public event UpdatePluginCommandHandler OnUpdatePluginCommand;
#pragma warning restore CS0067

        public Document ActiveDocument { get; internal set; }

        /// <summary>
        /// The selection here is always empty, so Count is always 0, while CorelDRAW reflects the
        /// shapes the user has selected.
        /// </summary>
        public ShapeRange ActiveSelectionRange { get; } = new ShapeRange();

        public object ActiveWindow { get; }

        public CommandBars CommandBars { get; } = new CommandBars();

        public string Version { get; } = "stand-in";

        public Document CreateDocument()
        {
            Document document = new Document(this);
            document.Activate();
            return document;
        }

        public double ConvertUnits(double value, cdrUnit fromUnit, cdrUnit toUnit)
        {
            return value * MillimetersPer(fromUnit) / MillimetersPer(toUnit);
        }

        // No command UI: the commands are registered, but nothing raises them here.
        public void AddPluginCommand(string commandId, string caption, string tooltip)
        {
        }

        private static double MillimetersPer(cdrUnit unit)
        {
            switch (unit)
            {
                case cdrUnit.cdrTenthMicron: return 0.0001;
                case cdrUnit.cdrInch: return 25.4;
                default: return 1.0;
            }
        }
    }

    public class Document
    {
        private readonly Application application;

        internal Document(Application application)
        {
            this.application = application;
        }

        public cdrUnit Unit { get; set; } = cdrUnit.cdrMillimeter;

        public int ReferencePoint { get; set; }

        public Layer ActiveLayer { get; } = new Layer();

        public void Activate()
        {
            application.ActiveDocument = this;
        }
    }

    public class Layer
    {
        // No drawing engine: an imported file adds no shapes.
        public void Import(string fileName, cdrFilter filter)
        {
        }
    }

    public class ShapeRange
    {
        private readonly List<object> shapes = new List<object>();

        public int Count { get { return shapes.Count; } }

        public object this[int index] { get { return shapes[index - 1]; } }
    }

    public class CommandBars : IEnumerable
    {
        private readonly List<CommandBar> bars = new List<CommandBar>();

        public CommandBar Add(string name)
        {
            CommandBar bar = new CommandBar(name);
            bars.Add(bar);
            return bar;
        }

        public IEnumerator GetEnumerator() { return bars.GetEnumerator(); }
    }

    public class CommandBar
    {
        internal CommandBar(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool Visible { get; set; }

        public CommandBarControls Controls { get; } = new CommandBarControls();
    }

    public class CommandBarControls
    {
        private readonly List<object> controls = new List<object>();

        public int Count { get { return controls.Count; } }

        public object Item(int index) { return controls[index - 1]; }

        /// <summary>
        /// All arguments are ignored and a plain object is added, where CorelDRAW adds a button
        /// bound to the command.
        /// </summary>
        public object AddCustomButton(string categoryId, string commandId, int index, bool temporary)
        {
            object control = new object();
            controls.Add(control);
            return control;
        }
    }
}
