/*
 * Two plain data holders for canvas issues: one with a kind and optional wire, pins and component,
 * the other tied to a required component.
 */
using Microsoft.Maui.Controls;
using CylaRex;
using CylaRex.Canvas.Components;
using CylaRex.ViewModels;

namespace CylaRex.Canvas
{
    public class EngineerIssue
    {
        public EngineerIssueKind Kind;
        public WireModel? BadWire;
        public PinPoint? PinFrom;
        public PinPoint? PinTo;
        public CanvasComponent? CompFrom;
        public string DescriptionAr = "";
    }

    public class DebugIssue
    {
        public required CanvasComponent Target;
        public required string ExplanationAr;
        /// <summary>
        /// Defaults to true, so each issue is an error unless its creator sets false.
        /// </summary>
        public bool IsError = true;
    }
}
