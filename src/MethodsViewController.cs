/*
 * Shows a component's methods as a tree with two headers, class methods and inherited methods.
 * OnEnable requests the list when the tree is empty. The ComponentMethodsChanged event then clears
 * the tree, reorders each signature so its name comes first, sorts both lists and adds them under
 * their headers. All rows share a single width slot at index 0.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;
using System.Linq;

public class MethodsViewController : BaseTreeViewController
{

    [HideInInspector] public ElementInfoData ElementInfoData;

    protected void Awake()
    {
        base.Awake();
        UiEvents.Instance.ComponentMethodsChanged += onComponentMethodsChanged;
    }
    protected void OnDestroy()
    {
        UiEvents.Instance.ComponentMethodsChanged -= onComponentMethodsChanged;
    }

    protected void OnEnable()
    {
        if (TreeElements.Count == 0)
        {
            AltTesterDesktopController.Instance.OnGetAllMethods(AltTesterDesktopController.Instance.SelectedObject, ElementInfoData.SelectedComponent);
        }
        ElementsChanged.Invoke();
    }

    public override void Setup(object element, GameObject gameObject)
    {
        MethodElement methodElement = element as MethodElement;

        // Every row is sized to the widest method text, so all rows have equal width.
        gameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(CurrentMaxElementLength[0], GetElementHeight());

        gameObject.GetComponent<MethodController>().Setup(methodElement, ElementsChanged);
    }

    public override float GetElementMaxWidth()
    {
        if (CurrentMaxElementLength.Count == 0) return 0;

        return CurrentMaxElementLength[0];
    }

    protected override BaseTreeElement CreateTreeElement(object information, BaseTreeElement parent, bool isExpanded)
    {
        string methodString = (string)information;
        // Each measured name is padded by 50, and the largest is kept in slot 0. That slot must
        // already exist; onComponentMethodsChanged adds it after Clear.
        CurrentMaxElementLength[0] = Mathf.Max(CurrentMaxElementLength[0], GetTextSize(methodString) + 50);

        return new MethodElement((MethodElement)parent, methodString, isExpanded);
    }
    private void onComponentMethodsChanged(List<string> classMethodsReceived, List<string> inheritedMethodsReceived)
    {
        Debug.Log($"GetMethods response received! Response has { classMethodsReceived.Count + inheritedMethodsReceived.Count} methods");

        Clear();
        if (CurrentMaxElementLength.Count == 0)
        {
            CurrentMaxElementLength.Add(0);
        }

        sortListOfMethods(classMethodsReceived);
        AddHeaderAndHisChildToList(classMethodsReceived, "ClassMethod");

        sortListOfMethods(inheritedMethodsReceived);
        AddHeaderAndHisChildToList(inheritedMethodsReceived, "InheritedMethods");

        ElementsChanged.Invoke();
    }

    /// <summary>
    /// Moves the first space-separated word to the end so the sort orders by method name. For
    /// example, "Void Start()" becomes "Start() Void". The list is changed in place.
    /// </summary>
    private List<string> sortListOfMethods(List<string> listOfMethods)
    {
        for (int i = 0; i < listOfMethods.Count; i++)
        {
            string[] splitedMethod = listOfMethods[i].Split(' ');
            StringBuilder rewordedMethod = new StringBuilder();

            for (int j = 1; j < splitedMethod.Length; j++)
            {
                rewordedMethod.Append(splitedMethod[j]).Append(" ");
            }
            rewordedMethod.Append(splitedMethod[0]);

            listOfMethods[i] = rewordedMethod.ToString();
        }

        listOfMethods.Sort();
        return listOfMethods;
    }
}
