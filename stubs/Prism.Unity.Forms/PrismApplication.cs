// Stand-in for Prism.Unity.Forms (not served): the Prism application whose container is Unity's.
using System;
using System.Linq;
using Prism.Ioc;
using Unity;
using Unity.Resolution;

namespace Prism.Unity
{
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected PrismApplication(IPlatformInitializer initializer = null) : base(initializer)
        {
        }

        protected override IContainerExtension CreateContainerExtension()
        {
            return new UnityContainerExtension();
        }

        sealed class UnityContainerExtension : IContainerExtension
        {
            readonly IUnityContainer container = new UnityContainer();

            public IContainerRegistry Register(Type from, Type to)
            {
                container.RegisterType(from, to);
                return this;
            }

            public IContainerRegistry RegisterInstance(Type type, object instance)
            {
                container.RegisterInstance(type, instance);
                return this;
            }

            public object Resolve(Type type, params (Type Type, object Instance)[] parameters)
            {
                return container.Resolve(type, parameters.Select(p => new DependencyOverride(p.Type, p.Instance)).ToArray<ResolverOverride>());
            }
        }
    }
}
