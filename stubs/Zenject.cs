// Stand-in for Zenject, which no registry here serves: the [Inject] attribute and a container that binds
// instances by their contract type and fills an object's [Inject] fields with them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field)]
    public class InjectAttribute : Attribute
    {
    }

    public class DiContainer
    {
        readonly Dictionary<Type, object> instances = new();

        public void BindInstance<TContract>(TContract instance) => instances[typeof(TContract)] = instance;

        public void Inject(object injectable)
        {
            foreach (FieldInfo field in injectable.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsDefined(typeof(InjectAttribute)))
                {
                    field.SetValue(injectable, instances[field.FieldType]);
                }
            }
        }
    }
}
