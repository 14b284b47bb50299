/*
 * Adds a manual Sync button to the crafting panel by cloning the game's craft button, so the new
 * button inherits the native look. InitializeButton builds the clone at most once and keeps it in
 * a static field until Reset destroys it. Clicking the button starts
 * RecipeSyncManager.InitiateFullSync. Any exception while building is logged as a warning instead
 * of being thrown, so the inventory screen keeps working.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GlobalRecipes
{
    public static class GlobalRecipesUI
    {
        /// <summary>
        /// Holds the one created button. While it is non-null, InitializeButton returns early, so
        /// Reset must clear it before a new button can be built.
        /// </summary>
        private static GameObject _syncButtonObject;

        /// <summary>
        /// Clones the crafting button of the crafting panel and turns it into a Sync button.
        /// </summary>
        public static void InitializeButton(InventoryGui gui)
        {
            // Returns without building when the gui is missing or the option is off. It reads the
            // plugin singleton, so Awake must have run first.
            if (gui == null || !GlobalRecipesPlugin.Instance.EnableSyncButton.Value) return;

            try
            {
                // Prevents duplicate buttons when this is called again for the same session.
                if (_syncButtonObject != null) return;

                if (gui.m_craftButton == null || gui.m_crafting == null) return;

                // Instantiate clone of native button under the crafting panel
                _syncButtonObject = Object.Instantiate(gui.m_craftButton.gameObject, gui.m_crafting);
                _syncButtonObject.name = "GlobalRecipes_SyncButton";

                // Remove localization and gamepad hint components from the clone
                foreach (Localize loc in _syncButtonObject.GetComponentsInChildren<Localize>(true))
                {
                    // Object.Destroy takes effect at the end of the frame, so these components
                    // still exist for the rest of this method.
                    Object.Destroy(loc);
                }

                foreach (UIGamePad gp in _syncButtonObject.GetComponentsInChildren<UIGamePad>(true))
                {
                    Object.Destroy(gp);
                }

                // Layout configuration: place it at the top-right corner
                RectTransform rt = _syncButtonObject.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // Anchor at top-right corner
                    rt.anchorMin = new Vector2(1f, 1f);
                    rt.anchorMax = new Vector2(1f, 1f);
                    rt.pivot = new Vector2(1f, 1f);

                    // With the top-right anchor and pivot, the button's top-right corner sits 15
                    // units left of and 10 units below the panel's top-right corner. The button is
                    // 70 by 28 units.
                    rt.anchoredPosition = new Vector2(-15f, -10f);
                    rt.sizeDelta = new Vector2(70f, 28f);
                }

                // Swap text label to "Sync"
                TMP_Text textMesh = _syncButtonObject.GetComponentInChildren<TMP_Text>();
                // Tries TextMeshPro first, then legacy UI Text. If neither is found, the label
                // keeps the text copied from the craft button.
                if (textMesh != null)
                {
                    textMesh.text = "Sync";
                }
                else
                {
                    Text uguiText = _syncButtonObject.GetComponentInChildren<Text>();
                    if (uguiText != null)
                    {
                        uguiText.text = "Sync";
                    }
                }

                // Assign manual sync override action
                Button btn = _syncButtonObject.GetComponent<Button>();
                if (btn != null)
                {
                    // A new event object drops the listeners copied from the craft button, so a
                    // click only starts a sync and never crafts.
                    btn.onClick = new Button.ButtonClickedEvent();
                    btn.onClick.AddListener(() =>
                    {
                        RecipeSyncManager.InitiateFullSync();
                    });

                    // Disable button navigation
                    btn.navigation = new Navigation() { mode = Navigation.Mode.None };
                    btn.interactable = true;
                }

                _syncButtonObject.SetActive(true);
                GlobalRecipesPlugin.Log("Created GlobalRecipes Sync button in InventoryGui.");
            }
            catch (System.Exception ex)
            {
                GlobalRecipesPlugin.LogWarning($"Could not instantiate Sync button in InventoryGui: {ex.Message}");
            }
        }

        public static void Reset()
        {
            // Destroys the object and clears the field so the next InitializeButton call can
            // rebuild the button.
            if (_syncButtonObject != null)
            {
                Object.Destroy(_syncButtonObject);
                _syncButtonObject = null;
            }
        }
    }
}
