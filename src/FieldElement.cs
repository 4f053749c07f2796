/*
 * Tree node for a member of a component. It holds the member's type, value text, list index and
 * depth, plus a flag showing whether its children were already fetched.
 */
using AltTester.AltTesterSDK.Driver;
using UnityEngine;
using UnityEngine.UI;
public class FieldElement : BaseTreeElement
{
    public AltType Type;
    public string Value;
    public int Index;
    public int Generation;
    public bool ContentLoaded;

    public FieldElement(AltType type, FieldElement parent, string name, string value, int index, int generation, bool contentLoaded,bool isExpanded) : base(parent, name,isExpanded)
    {
        Type = type;
        Value = value;
        Index = index;
        Generation = generation;
        ContentLoaded = contentLoaded;
    }

    public new FieldElement Parent { get => base.Parent as FieldElement; set => base.Parent = value; }

    public string GetPath()
    {
        if (Generation > 1)
        {
            // Index -1 marks a named member; any other index marks an indexer. For example, "x"
            // under "pos" gives "pos.x", and index 3 under "items" gives "items[3]".
            string separation = Index == -1 ? "." + Name : "[" + Index + "]";
            return Parent.GetPath()+ separation;
        }
        return Name;
    }
}
