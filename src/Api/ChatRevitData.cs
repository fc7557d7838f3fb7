namespace JalriVex.NormiumAutoCAD.Api;

/// <summary>
/// Model data sent as revit_data. The AutoCAD client sends none, so it serializes as {}.
/// </summary>
public class ChatRevitData
{
}
