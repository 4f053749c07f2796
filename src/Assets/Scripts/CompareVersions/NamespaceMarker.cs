/*
 * Placeholder: HelpPanelController.cs imports this namespace but uses nothing from it; this empty type
 * keeps the import valid.
 */
namespace Assets.Scripts.CompareVersions
{
    internal static class NamespaceMarker
    {
    }
}
