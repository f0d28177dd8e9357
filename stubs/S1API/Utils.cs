// Stand-in for S1API's helpers (S1API.Utils).
using System;
using UnityEngine.UI;

namespace S1API.Utils
{
    public static class ButtonUtils
    {
        /// <summary>Runs action when the button is clicked.</summary>
        public static void AddListener(Button button, Action action) => button.onClick.AddListener(() => action());
    }
}
