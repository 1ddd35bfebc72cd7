using UnityEngine;

namespace SpawnerRestore
{
    /// <summary>
    /// The hover prompt and interaction of a ruin that can be restored.
    /// </summary>
    internal class RuinHover : MonoBehaviour, Hoverable, Interactable
    {
        public Ruin Ruin;

        public string GetHoverText() => Ruin != null ? Plugin.HoverText(Ruin) : "";
        public string GetHoverName() => Ruin != null ? Plugin.NameOf(Ruin.Prefab) : "";
        public float GetHoverOffset() => 1f;

        /// <summary>
        /// Only a press restores; holding the key does nothing, and nothing happens while Ruin is
        /// unset.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) =>
            !hold && Ruin != null && Plugin.Restore(Ruin, user as Player);

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
