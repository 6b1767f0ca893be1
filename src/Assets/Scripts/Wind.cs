/*
 * Sends the six inspector wind values to global shader properties every frame, so any shader
 * reading those IDs receives them.
 */
using UnityEngine;

namespace family
{
    public class Wind : MonoBehaviour
    {
        [Header("Global Wind")]
        [SerializeField] float globalWindPeriod1 = 1;
        [SerializeField] float globalWindPeriod2 = 0.01f;
        [SerializeField] float globalWindSpeed1 = 1;
        [SerializeField] float globalWindSpeed2 = 0.5f;
        [SerializeField] float globalWindStrength1 = 0.1f;
        [SerializeField] float globalWindStrength2 = 0.1f;

        /// <summary>
        /// Setting the values every frame rather than once means edits made to these fields at
        /// runtime take effect right away.
        /// </summary>
        void Update()
        {
            Shader.SetGlobalFloat(Constants.globalWindPeriod1ID, globalWindPeriod1);
            Shader.SetGlobalFloat(Constants.globalWindPeriod2ID, globalWindPeriod2);
            Shader.SetGlobalFloat(Constants.globalWindSpeed2ID, globalWindSpeed2);
            Shader.SetGlobalFloat(Constants.globalWindSpeed1ID, globalWindSpeed1);
            Shader.SetGlobalFloat(Constants.globalWindStrength1ID, globalWindStrength1);
            Shader.SetGlobalFloat(Constants.globalWindStrength2ID, globalWindStrength2);
        }
    }
}
