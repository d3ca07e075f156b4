/*
 * Gathers buttons into a named group, growing the array by one slot per AddButton call.
 */
using System;

namespace GalneTra
{
    public class ButtonGroup
    {
        public string Name;
        public Button[] Buttons;
        public GroupType GroupType;

        public void AddButton(Button button)
        {
            if (Buttons == null)
            {
                Buttons = new[] { button };
            }
            else
            {
                // Resize copies into a new array; duplicates and nulls are appended unchecked.
                Array.Resize(ref Buttons, Buttons.Length + 1);
                Buttons[Buttons.Length - 1] = button;
            }
        }
    }
}
