// Stand-in for AutofacServiceLocator of the package Autofac.Extras.CommonServiceLocator (not served
// by the registry): the CommonServiceLocator adapter over an Autofac container, with the members the
// app calls (the constructor; GetInstance comes from ServiceLocatorImplBase).
using System;
using System.Collections.Generic;
using System.Linq;
using CommonServiceLocator;

namespace Autofac.Extras.CommonServiceLocator
{
    /// <summary>
    /// Answers ServiceLocator requests from an Autofac component context.
    /// </summary>
    public class AutofacServiceLocator : ServiceLocatorImplBase
    {
        private readonly IComponentContext _container;

        public AutofacServiceLocator(IComponentContext container)
        {
            _container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            return key == null ? _container.Resolve(serviceType) : _container.ResolveNamed(key, serviceType);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            var enumerableType = typeof(IEnumerable<>).MakeGenericType(serviceType);
            return ((IEnumerable<object>)_container.Resolve(enumerableType)).ToArray();
        }
    }
}
