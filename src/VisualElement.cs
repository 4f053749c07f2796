/*
 * Tree node holding a property name and its text value; its path is just the name.
 */
using System;
using AltTester.AltTesterSDK.Driver;

public class VisualElement : BaseTreeElement
{
    [NonSerialized] public string Value;

    public VisualElement(BaseTreeElement parent, string name, bool isExpanded, string value) : base(parent, name, isExpanded)
    {
        this.Value = value;
    }

    public string GetPath()
    {
        return this.Name;
    }
}
