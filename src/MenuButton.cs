using System;

namespace CustomPaintings
{
    // A pointer target of the picture menu, activated by the game's pointer like its own buttons
    internal sealed class MenuButton : GoPointerButton
    {
        public Action Clicked;

        public override void OnActivate()
        {
            Clicked?.Invoke();
        }
    }
}
