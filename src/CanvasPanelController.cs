/*
 * A panel (settings, logs, connection page, popups...) that is shown, hidden, or moved off-screen.
 * MoveAway keeps the panel and its scripts running but out of sight; Show brings it back.
 */
using UnityEngine;

public class CanvasPanelController : MonoBehaviour
{
    private static readonly Vector3 AWAY_OFFSET = new Vector3(100000f, 0f, 0f);

    private bool isMovedAway;
    private Vector3 homePosition;

    public void Show()
    {
        if (isMovedAway)
        {
            transform.localPosition = homePosition;
            isMovedAway = false;
        }
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void MoveAway()
    {
        if (!isMovedAway)
        {
            homePosition = transform.localPosition;
            isMovedAway = true;
        }
        transform.localPosition = homePosition + AWAY_OFFSET;
    }
}
