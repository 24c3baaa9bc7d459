/*
 * Builds numbered buttons from one base name. The interlocked subclass marks a single button
 * active by its id and reports that id as Current.
 */
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    // A list of numbered buttons on a device's UI
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly List<CPLLCSDKUIXButton> buttons = new List<CPLLCSDKUIXButton>();

        public CPLLCSDKExtensionUIButtonList(object extension, string coverType, int firstIndex, string item, int number)
        {
            for (int i = 0; i < number; i++)
            {
                // With item "Mode", firstIndex 10 and number 3, this gives ids Mode1 to Mode3,
                // texts "Mode 1" to "Mode 3" and indexes 10 to 12.
                buttons.Add(new CPLLCSDKUIXButton() { index = firstIndex + i, id = item + (i + 1), text = item + " " + (i + 1) });
            }
        }
    }

    // Interlocked list: one item current at a time
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(object extension, string coverType, int firstIndex, string item, int number) : base(extension, coverType, firstIndex, item, number)
        {
        }

        /// <summary>
        /// Gives an empty string when no button is active.
        /// </summary>
        public string Current => buttons.Find(button => button.active)?.id ?? string.Empty;

        public void setMode(string mode)
        {
            // An unknown id returns early, so the current selection stays as it was rather than
            // being cleared.
            if (!buttons.Exists(button => button.id == mode)) return;

            foreach (CPLLCSDKUIXButton button in buttons)
            {
                button.active = button.id == mode;
            }
        }
    }
}
