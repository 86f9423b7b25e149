/*
 * Creates a 600-unit-wide panel pinned along the bottom edge of its parent, holding one label
 * bound to the public content parameter. Writing to content updates the label text, and it also
 * shows the panel for non-empty text or hides it for null or empty text.
 */
using UnityEngine;
using UnityEngine.UI;
using VUI;

class BottomInfoPanel : MonoBehaviour
{
    MeasurementTool measurementTool;
    public UIParam<string> content = new UIParam<string>("");

    VUI.Panel bottomPanel;

    public GameObject Initialize()
    {
        measurementTool = FindObjectOfType<MeasurementTool>();

        var factory = new ComponentFactory(gameObject);

        // Bottom panel
        int panelWidth = 600;
        bottomPanel = factory.Create<VUI.Panel>("BottomInfoPanel").Init(panelWidth);

        var contentLabel = bottomPanel.AddChild<VUI.Label>("BottomInfoPanelText", "main").Init(
            content.GetValue(),
            true, 14, 5, TextAnchor.MiddleLeft,
            content
        );

        var bottomRt = bottomPanel.GetComponent<RectTransform>();
        // Anchors at (0,0) and (1,0) stretch the panel across the parent's full width along its
        // bottom edge, with the pivot at the bottom-right corner.
        bottomRt.anchorMin = new Vector2(0.0f, 0.0f);
        bottomRt.anchorMax = new Vector2(1.0f, 0.0f);
        bottomRt.pivot = new Vector2(1, 0);
        bottomRt.anchoredPosition = new Vector3(0, 0, 0);

        this.bottomPanel.MainGO.GetComponent<RectTransform>().offsetMax = new Vector2(panelWidth, -54);
        this.bottomPanel.Container.GetComponent<VerticalLayoutGroup>().childControlHeight = true;

        // The handler runs only when content changes, so the panel keeps its visibility from
        // creation until the first write.
        content.OnChange += (string newContent) =>
        {
            if (string.IsNullOrEmpty(newContent))
                bottomPanel.MainGO.SetActive(false);
            else
                bottomPanel.MainGO.SetActive(true);
        };

        return bottomPanel.MainGO;
    }
}
