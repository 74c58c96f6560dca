/*
 * Counts and deletes soil particles that touch this object's shape. Initialize caches the shape's
 * geometry UUID and registers CheckParticlesCollisions to run after each forward step. That method
 * scans every particle–geometry contact in the space and keeps those on the cached geometry. For
 * each one it raises the running count through CallOnMassVariation and removes the particle.
 */
using agxCollide;
using AGXUnity.Model;
using AGXUnity;
using AGXUnity.Collide;
using agx;

public class HopperParticlesDetector : AGXParticlesDetector
{
    private Uuid geometryUUID;

    private int numOfParticles;

    private void Start()
    {
        Initialize();
    }

    public override void Initialize()
    {
        base.Initialize();
        Simulation.Instance.StepCallbacks.PostStepForward += CheckParticlesCollisions;
        geometryUUID = GetComponent<Shape>().GetInitialized<Shape>().NativeGeometry.getUuid();
        // The count restarts at zero on each Initialize and then only grows; CallOnMassVariation
        // receives its running total.
        numOfParticles = 0;
    }

    private void CheckParticlesCollisions()
    {
        agxCollide.Space space = Simulation.Instance.Native.getSpace();

        var particleGeometryContacts = space.getParticleGeometryContacts();


        // Contacts are gathered for the whole space, so the UUID comparison below skips those on
        // other geometries.
        foreach (agx.ParticleGeometryContactPtr contact in particleGeometryContacts)
        {
            if (space.getGeometry(contact.getGeometry()).getUuid().EqualWith(geometryUUID))
            {

                agx.GranularBodySystem gs = terrain.Native.getSoilSimulationInterface().getGranularBodySystem();
                agx.ParticlePtr particle = gs.getParticle(contact.getParticleId());

                // An id of uint.MaxValue, which no particle has, marks a contact already counted;
                // any other particle is counted once, its contact tagged, and then removed.
                if (contact.getParticleId() == uint.MaxValue) //Particle in Hopper
                {
                    gs.removeParticle(particle);
                 
                       
                }
                else
                {
                    numOfParticles++;
                    CallOnMassVariation(numOfParticles);
                    contact.setParticleId(uint.MaxValue);
                    gs.removeParticle(particle);                                    
                    
                }
            }            
        }
    }

}
