/*
 * What a click or drag on the screenshot does: select an object, press keys and mouse buttons in
 * the app, or swipe (Swiping while the finger is down).
 */
public enum ScreenAction
{
    Selecting,
    Press,
    Swipe,
    Swiping
}
