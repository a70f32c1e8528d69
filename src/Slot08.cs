/*
 * Revit command that hands slot 8 and all its arguments, message included by reference, to
 * Launcher.RunSlot.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GALRANO.Host;

[Transaction(TransactionMode.Manual)]
public class Slot08 : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        => Launcher.RunSlot(8, data, ref message, elements);
}
