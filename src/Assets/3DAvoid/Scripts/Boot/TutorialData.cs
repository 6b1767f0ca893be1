/*
 * A ScriptableObject asset stores tutorial steps and input sprites in arrays with one slot per
 * member of TutorialEnum and InputSprite, looked up by casting the enum value to an index, so
 * those enums must run from zero without gaps. GetStep and OnValidate both call
 * EnsureSerializedData first. It resizes both arrays to the current enum counts and fills any step
 * that is null or has a blank message from the hard-coded defaults built by CreateDefaultStep.
 * Steps that already have a message keep every field as edited.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    [CreateAssetMenu(fileName = "TutorialData", menuName = "LORRIVEX/Tutorial Data")]
    public class TutorialData : ScriptableObject
    {
        public AudioClip tutorialDisplayed;
        /// <summary>
        /// The starting length is the InputSprite member count; EnsureSerializedData resizes the
        /// array again if that enum later gains or loses members.
        /// </summary>
        public Sprite[] inputSprites = new Sprite[Enum.GetValues(typeof(InputSprite)).Length];
        public TutorialStep[] tutorialSteps = new TutorialStep[Enum.GetValues(typeof(TutorialEnum)).Length];

        public TutorialStep GetStep(TutorialEnum tutorialId)
        {
            // Repairing first means a slot that was null or had a blank message comes back holding
            // its default text rather than null.
            EnsureSerializedData();

            int index = (int)tutorialId;
            // Rejects ids cast from integers outside the enum, such as (TutorialEnum)-1 or a value
            // one past the last member, by returning null instead of throwing.
            if (index < 0 || index >= tutorialSteps.Length)
            {
                return null;
            }

            return tutorialSteps[index];
        }

        public void EnsureSerializedData()
        {
            int inputCount = Enum.GetValues(typeof(InputSprite)).Length;
            if (inputSprites == null || inputSprites.Length != inputCount)
            {
                // Array.Resize creates a new array when the field is null. Shrinking drops
                // trailing slots, and growing adds null slots that the loop below fills.
                Array.Resize(ref inputSprites, inputCount);
            }

            int tutorialCount = Enum.GetValues(typeof(TutorialEnum)).Length;
            if (tutorialSteps == null || tutorialSteps.Length != tutorialCount)
            {
                Array.Resize(ref tutorialSteps, tutorialCount);
            }

            for (int index = 0; index < tutorialCount; index++)
            {
                if (tutorialSteps[index] == null)
                {
                    tutorialSteps[index] = CreateDefaultStep((TutorialEnum)index);
                }
                else if (string.IsNullOrEmpty(tutorialSteps[index].message))
                {
                    // A blank message marks the step as unset, so every field is overwritten,
                    // including key and optional. A title edited while the message is still empty
                    // is therefore replaced.
                    CopyDefaultStep(tutorialSteps[index], CreateDefaultStep((TutorialEnum)index));
                }
            }
        }

        /// <summary>
        /// Unity calls OnValidate when the asset loads or is edited in the Inspector, which keeps
        /// array lengths matched to the enums in the editor as well.
        /// </summary>
        private void OnValidate()
        {
            EnsureSerializedData();
        }

        /// <summary>
        /// Copies field by field so the existing serialized object stays in its slot instead of
        /// being swapped for a new one.
        /// </summary>
        private static void CopyDefaultStep(TutorialStep target, TutorialStep source)
        {
            target.miniTitle = source.miniTitle;
            target.message = source.message;
            target.key = source.key;
            target.sprite = source.sprite;
            target.optional = source.optional;
        }

        /// <summary>
        /// An id without a case returns a step with null strings, the default sprite value and
        /// optional false. Its empty message means it is rebuilt on every EnsureSerializedData
        /// call.
        /// </summary>
        private static TutorialStep CreateDefaultStep(TutorialEnum tutorialId)
        {
            var step = new TutorialStep();
            switch (tutorialId)
            {
                case TutorialEnum.FOLLOW:
                    SetStep(step, "General", "Press F to Follow", "F", InputSprite.KEY);
                    break;
                case TutorialEnum.UNFOLLOW:
                    SetStep(step, "General", "Press F to Unfollow", "F", InputSprite.KEY);
                    break;
                case TutorialEnum.COMMAND_GO_TO:
                    SetStep(step, "General", "HOLD F to command go to", "F", InputSprite.KEY_HOLD);
                    break;
                case TutorialEnum.GRAB:
                    SetStep(step, "General", "Grab with LEFT", null, InputSprite.MOUSE_LEFT);
                    break;
                case TutorialEnum.THROW:
                    SetStep(step, "General", "HOLD LEFT to throw", null, InputSprite.MOUSE_LEFT);
                    break;
                case TutorialEnum.HOLSTER_RIGHT:
                    SetStep(step, "Grabbing", "Holster with RIGHT", null, InputSprite.MOUSE_RIGHT);
                    break;
                case TutorialEnum.UNHOLSTER_RIGHT:
                    SetStep(step, "Grabbing", "Unholster with RIGHT", null, InputSprite.MOUSE_RIGHT);
                    break;
                case TutorialEnum.SCROLL_TOOL:
                    SetStep(step, "Tools", "SCROLL to change tool", null, InputSprite.MOUSE_MIDDLE);
                    break;
                case TutorialEnum.AXE_PICKUP:
                    SetStep(step, "Axe Tool", "Press E on a log to command pick up", "E", InputSprite.KEY);
                    break;
                case TutorialEnum.AXE_DROPOFF:
                    SetStep(step, "Axe Tool", "HOLD E to command drop off", "E", InputSprite.KEY_HOLD);
                    break;
                case TutorialEnum.BLUEPRINT_MENU:
                    SetStep(step, "Blueprint Tool", "HOLD RIGHT to open build menu", null, InputSprite.MOUSE_RIGHT);
                    break;
                case TutorialEnum.BLUEPRINT_ROTATE:
                    SetStep(step, "Blueprint Tool", "R to rotate a part.", "R", InputSprite.KEY);
                    break;
                case TutorialEnum.BLUEPRINT_MARK:
                    SetStep(step, "Blueprint Tool", "LEFT to mark a build plan", null, InputSprite.MOUSE_LEFT);
                    break;
                case TutorialEnum.BLUEPRINT_DELETE:
                    SetStep(step, "Blueprint Tool", "RIGHT to delete a build plan", null, InputSprite.MOUSE_RIGHT);
                    // The only default step marked optional; SetStep never touches this flag, so
                    // it has to be set after that call.
                    step.optional = true;
                    break;
                case TutorialEnum.MALLET_PICKUP:
                    SetStep(step, "Mallet Tool", "Pick up a tree log to complete a build plan", null, InputSprite.MALLET);
                    break;
                case TutorialEnum.MALLET_SCROLL:
                    SetStep(step, "Mallet Tool", "Scroll to Mallet tool while carrying a log", null, InputSprite.MOUSE_MIDDLE);
                    break;
                case TutorialEnum.MALLET_CONSTRUCT:
                    SetStep(step, "Mallet Tool", "LEFT click on a build plan with a log to construct it", null, InputSprite.MOUSE_LEFT);
                    break;
                case TutorialEnum.AUTO_BUILD:
                    // This case and ATTACK set a key string but use InputSprite.NONE as the
                    // sprite.
                    SetStep(step, "Advanced Commands", "Now press E on a blue build plan to command build", "E", InputSprite.NONE);
                    break;
                case TutorialEnum.ATTACK:
                    SetStep(step, "Attacking", "E on chickens to manually command attack", "E", InputSprite.NONE);
                    break;
            }

            return step;
        }

        private static void SetStep(TutorialStep step, string title, string text, string key, InputSprite sprite)
        {
            step.miniTitle = title;
            step.message = text;
            step.key = key;
            step.sprite = sprite;
        }

        /// <summary>
        /// Serializable lets Unity store each step inline inside the TutorialData asset.
        /// </summary>
        [Serializable]
        public class TutorialStep
        {
            public string miniTitle;
            public string message;
            public string key;
            public InputSprite sprite;
            public bool optional;
        }
    }
}
