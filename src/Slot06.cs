/*
 * Revit command that hands slot 6 and all its arguments, message included by reference, to
 * Launcher.RunSlot.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GALRANO.Host;

[Transaction(TransactionMode.Manual)]
public class Slot06 : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        => Launcher.RunSlot(6, data, ref message, elements);
}
