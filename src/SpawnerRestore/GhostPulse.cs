using System.Collections.Generic;
using UnityEngine;
namespace SpawnerRestore
{
    // Pulses the ghost's see-through materials, each ghost out of step with the others.
    internal class GhostPulse : MonoBehaviour
    {
        private static readonly Color Pale = new Color(0.55f, 0.85f, 1f);
        internal readonly List<Material> Materials = new List<Material>();
        private float _phase;
        private void Awake()
        {
            // The random phase from 0 to 2π keeps ghosts from pulsing in unison.
            _phase = Random.value * 6.28f;
        }
        private void Update()
        {
            Apply(Time.time);
        }
        internal void Apply(float time)
        {
            var color = Pale;
            // Alpha swings between 0.22 and 0.42, once every 3.9 seconds or so.
            color.a = 0.32f + 0.1f * Mathf.Sin(time * 1.6f + _phase);
            foreach (var material in Materials)
                if (material != null) material.color = color;
        }
        // The copies belong to this ghost alone, so they go with it.
        private void OnDestroy()
        {
            // Materials made with new Material are not freed with the object, so they are
            // destroyed here.
            foreach (var material in Materials)
                if (material != null) Object.Destroy(material);
            Materials.Clear();
        }
    }
}
