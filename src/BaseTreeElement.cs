/// <summary>
/// Tree node with a parent link, a name and expanded, matched and selected flags; it counts as
/// visible only when every ancestor up to the root is expanded.
/// </summary>
public class BaseTreeElement
{
    public BaseTreeElement Parent;
    public string Name;
    public bool IsExpanded;
    public bool isMatched;
    public bool isSelected;
    public BaseTreeElement(BaseTreeElement parent,string name, bool isExpanded)
    {
        Parent = parent;
        Name = name;
        IsExpanded = isExpanded;
    }

    public bool IsVisible()
    {
        return Parent == null || Parent.IsExpanded && Parent.IsVisible();
    }
}
