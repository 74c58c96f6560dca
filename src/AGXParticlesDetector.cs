/*
 * Initializes its assigned terrain on request and lets subclasses send a particle count to
 * OnMassVariation subscribers.
 */
using System;
using AGXUnity.Model;
using UnityEngine;

public class AGXParticlesDetector : MonoBehaviour
{
    public DeformableTerrain terrain;

    public event Action<int> OnMassVariation;

    public virtual void Initialize()
    {
        terrain.GetInitialized<DeformableTerrain>();
    }

    // A subclass cannot raise this class's event itself.
    protected void CallOnMassVariation(int particles)
    {
        OnMassVariation?.Invoke(particles);
    }
}
