// Stand-in for the WPF part of Caliburn.Micro: finding a view model's view by name, and binding the
// view's named elements to the view model's properties and methods by the same names.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    internal static class ViewLocator
    {
        /// <summary>
        /// The view of X.ViewModels.FooViewModel is X.Views.FooView, and that of X.Foo is
        /// X.FooView, looked for in the selected assemblies and the model's own.
        /// </summary>
        public static UIElement LocateForModel(object model)
        {
            var modelType = model.GetType();
            var name = modelType.FullName!.Replace(".ViewModels.", ".Views.");
            name = name.EndsWith("ViewModel") ? name[..^"Model".Length] : name + "View";
            var viewType = AssemblySource.Instance.Append(modelType.Assembly).Distinct()
                .Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
            return viewType == null
                ? new TextBlock { Text = $"Cannot find view for {modelType}." }
                : (UIElement)Activator.CreateInstance(viewType);
        }
    }

    /// <summary>View.Model on a content control shows the model through its own view.</summary>
    public static class View
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
            "Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d) => d.GetValue(ModelProperty);

        public static void SetModel(DependencyObject d, object value) => d.SetValue(ModelProperty, value);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ContentControl host)
                return;
            if (e.NewValue == null || e.NewValue is UIElement || e.NewValue is string || e.NewValue.GetType().IsValueType)
            {
                host.Content = e.NewValue;
                return;
            }

            var view = ViewLocator.LocateForModel(e.NewValue);
            ViewModelBinder.Bind(e.NewValue, view);
            host.Content = view;
        }

        /// <summary>A template that shows each item through its own view.</summary>
        internal static DataTemplate ModelTemplate()
        {
            var content = new FrameworkElementFactory(typeof(ContentControl));
            content.SetBinding(ModelProperty, new Binding());
            return new DataTemplate { VisualTree = content };
        }
    }

    /// <summary>
    /// Message.Attach="[Event Name] = [Action Method(arg)]": when the element raises the event, the
    /// method of that name is called on the nearest data context up the tree that has it, with
    /// the element's data context for $dataContext, or with no argument.
    /// </summary>
    public static class Message
    {
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached(
            "Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        public static string GetAttach(DependencyObject d) => (string)d.GetValue(AttachProperty);

        public static void SetAttach(DependencyObject d, string value) => d.SetValue(AttachProperty, value);

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var match = System.Text.RegularExpressions.Regex.Match((string)e.NewValue ?? "",
                @"^\[Event (\w+)\]\s*=\s*\[Action (\w+)\((\$dataContext)?\)\]$");
            if (!match.Success || d is not FrameworkElement element)
                throw new ArgumentException($"Cannot attach the message \"{e.NewValue}\".");
            var routedEvent = EventManager.GetRoutedEvents().FirstOrDefault(r => r.Name == match.Groups[1].Value && r.OwnerType.IsInstanceOfType(element));
            var methodName = match.Groups[2].Value;
            var withArgument = match.Groups[3].Success;
            element.AddHandler(routedEvent, new RoutedEventHandler((_, _) =>
            {
                for (DependencyObject node = element; node != null; node = LogicalTreeHelper.GetParent(node) ?? System.Windows.Media.VisualTreeHelper.GetParent(node))
                {
                    var target = (node as FrameworkElement)?.DataContext;
                    var method = target?.GetType().GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == (withArgument ? 1 : 0));
                    if (method == null)
                        continue;
                    ViewModelAction.Invoke(method, target, withArgument ? new[] { element.DataContext } : null);
                    return;
                }
            }));
        }
    }

    /// <summary>Calls a view model's action; one that fails is logged and the program goes on.</summary>
    internal static class ViewModelAction
    {
        private static readonly ILog Log = LogManager.GetLog(typeof(ViewModelAction));

        public static async void Invoke(MethodInfo method, object target, object[] arguments)
        {
            try
            {
                if (method.Invoke(target, arguments) is Task task)
                    await task;
            }
            catch (Exception e)
            {
                Log.Error(e is TargetInvocationException { InnerException: { } inner } ? inner : e);
            }
        }
    }

    internal static class ViewModelBinder
    {
        /// <summary>
        /// Makes the model the view's data context, attaches the view to the model, and binds each
        /// named element: to a method of its name (buttons, guarded by Can + name), or to a
        /// property of its name, by the kind of element.
        /// </summary>
        public static void Bind(object viewModel, DependencyObject view)
        {
            if (view is FrameworkElement element)
            {
                element.DataContext = viewModel;
                BindNamedElements(viewModel, element);
            }

            if (viewModel is IViewAware aware)
            {
                aware.AttachView(view);
            }
        }

        private static void BindNamedElements(object viewModel, FrameworkElement root)
        {
            var type = viewModel.GetType();
            foreach (var element in Named(root))
            {
                var name = element.Name;
                var method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
                if (method != null && element is ButtonBase button)
                {
                    button.Click += (_, _) => ViewModelAction.Invoke(method, viewModel, null);
                    if (type.GetProperty("Can" + name) != null)
                        button.SetBinding(UIElement.IsEnabledProperty, "Can" + name);
                    continue;
                }

                var property = type.GetProperty(name);
                if (property == null)
                    continue;
                switch (element)
                {
                    case Selector selector:
                        selector.SetBinding(ItemsControl.ItemsSourceProperty, name);
                        var selected = new[] { "Active" + Singular(name), "Selected" + Singular(name), "ActiveItem" }
                            .FirstOrDefault(p => type.GetProperty(p) != null);
                        if (selected != null)
                            selector.SetBinding(Selector.SelectedItemProperty, new Binding(selected) { Mode = BindingMode.TwoWay });
                        TemplateItems(selector);
                        if (selector is TabControl tabs && tabs.ContentTemplate == null)
                            tabs.ContentTemplate = View.ModelTemplate();
                        break;
                    case ItemsControl items:
                        items.SetBinding(ItemsControl.ItemsSourceProperty, name);
                        TemplateItems(items);
                        break;
                    case ToggleButton toggle:
                        toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(name) { Mode = BindingMode.TwoWay });
                        break;
                    case ContentControl content:
                        content.SetBinding(View.ModelProperty, name);
                        break;
                    case TextBox text:
                        text.SetBinding(TextBox.TextProperty, new Binding(name) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                        break;
                    case TextBlock text:
                        text.SetBinding(TextBlock.TextProperty, name);
                        break;
                    case RangeBase range:
                        range.SetBinding(RangeBase.ValueProperty, name);
                        break;
                }
            }
        }

        /// <summary>Items that are view models are shown through their own views.</summary>
        private static void TemplateItems(ItemsControl items)
        {
            if (items.ItemTemplate == null && string.IsNullOrEmpty(items.DisplayMemberPath))
                items.ItemTemplate = View.ModelTemplate();
        }

        private static string Singular(string name) => name.EndsWith("s") ? name[..^1] : name;

        /// <summary>The named elements of the view, not those inside the views of child models.</summary>
        private static System.Collections.Generic.IEnumerable<FrameworkElement> Named(DependencyObject root)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                if (child is FrameworkElement element && !string.IsNullOrEmpty(element.Name))
                    yield return element;
                if (child is ContentControl { Content: FrameworkElement { DataContext: not null } inner } && View.GetModel(child) != null)
                    continue;
                foreach (var nested in Named(child))
                    yield return nested;
            }
        }
    }
}
