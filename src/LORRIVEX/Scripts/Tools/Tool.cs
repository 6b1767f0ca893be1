using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Base of the player's tools. The player controller enables the selected tool only and hands it
    /// the tool keys; a tool that does not handle a key leaves it to the hand.
    /// </summary>
    public class Tool : MonoBehaviour
    {
        public enum ToolEnum
        {
            AXE,
            SHOVEL,
            BLUEPRINT,
            MALLET,
        }

        /// <summary>Which tool this is; a tool that does not say is the mallet (the hitting tool).</summary>
        public virtual ToolEnum toolEnum => ToolEnum.MALLET;

        public virtual void UseToolPrimary(bool started)
        {
            PlayerController.hand?.UseHandPrimary(started);
        }

        public virtual void UseToolSecondary(bool started)
        {
            PlayerController.hand?.UseHandSecondary(started);
        }

        /// <summary>The alternative tool key (rotate, ...); nothing by default.</summary>
        public virtual void OnAltToolKey()
        {
        }
    }
}
