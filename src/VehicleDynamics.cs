/*
 * Holds the main vehicle, whose 3D model is a GameObject, and calls every subscribed callback each
 * time the vehicle is set, even when the same vehicle is set again.
 */
using System;
using UnityEngine;

namespace VehicleDynamics
{
    public interface IVehicleService
    {
        Vehicle MainVehicle { get; }
        void SubscribeVehicleReady(Action callback);
    }

    public class Vehicle
    {
        public GameObject Model3D;
    }

    public class VehicleService : IVehicleService
    {
        Vehicle mainVehicle;
        event Action vehicleReady;

        // Setting the main vehicle makes it ready for every subscriber.
        public Vehicle MainVehicle
        {
            get => mainVehicle;
            set
            {
                mainVehicle = value;
                vehicleReady?.Invoke();
            }
        }

        public void SubscribeVehicleReady(Action callback)
        {
            // A callback subscribed after a set is not called until the next set.
            vehicleReady += callback;
        }
    }
}
