/// <summary>
/// Tree node for the methods view, whose Parent is typed as another MethodElement.
/// </summary>
public class MethodElement : BaseTreeElement
{

    public MethodElement(MethodElement parent, string name, bool isExpanded) : base(parent, name, isExpanded)
    {
    }

    public new MethodElement Parent { get { return base.Parent as MethodElement; } set { base.Parent = value; } }

}
