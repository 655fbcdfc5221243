// Stand-in for the view lookup of Caliburn.Micro's WPF platform (ViewLocator, ViewModelBinder and the
// View.Model attached property; package Caliburn.Micro, not served by the registry). A view model
// Ns.ViewModels.XViewModel gets the view Ns.Views.XView from the same assembly; binding sets the
// DataContext and attaches the view to the model.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        /// <summary>
        /// Creates the view for a model by name, or a text saying that none was found.
        /// </summary>
        public static UIElement LocateForModel(object model)
        {
            var modelType = model.GetType();
            var viewTypeName = modelType.FullName.Replace(".ViewModels.", ".Views.");
            if (viewTypeName.EndsWith("ViewModel"))
            {
                viewTypeName = viewTypeName.Substring(0, viewTypeName.Length - "Model".Length);
            }

            var viewType = modelType.Assembly.GetTypes().FirstOrDefault(type => type.FullName == viewTypeName);
            if (viewType == null || !typeof(UIElement).IsAssignableFrom(viewType))
            {
                return new TextBlock { Text = "Cannot find view for " + modelType + "." };
            }

            return (UIElement)Activator.CreateInstance(viewType);
        }

        /// <summary>
        /// Makes the model the view's DataContext and tells a view-aware model about its view.
        /// </summary>
        public static void Bind(object model, DependencyObject view)
        {
            if (view is FrameworkElement element)
            {
                element.DataContext = model;
            }

            (model as IViewAware)?.AttachView(view);
        }
    }

    /// <summary>
    /// View.Model="{Binding ActiveItem}" on a ContentControl shows the view of whatever model is bound.
    /// </summary>
    public static class View
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
            "Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d) => d.GetValue(ModelProperty);

        public static void SetModel(DependencyObject d, object value) => d.SetValue(ModelProperty, value);

        private static void OnModelChanged(DependencyObject targetLocation, DependencyPropertyChangedEventArgs args)
        {
            if (!(targetLocation is ContentControl host) || args.OldValue == args.NewValue)
            {
                return;
            }

            if (args.NewValue == null)
            {
                host.Content = null;
                return;
            }

            var view = ViewLocator.LocateForModel(args.NewValue);
            ViewLocator.Bind(args.NewValue, view);
            host.Content = view;
        }
    }
}
