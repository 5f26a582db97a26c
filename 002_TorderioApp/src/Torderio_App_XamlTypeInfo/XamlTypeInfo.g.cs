namespace Torderio.App.Torderio_App_XamlTypeInfo
{
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Data;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    using global::System.Linq;

    internal delegate object Activator();
    internal delegate void AddToCollection(object instance, object item);
    internal delegate void AddToDictionary(object instance, object key, object item);
    internal delegate object BoxInstanceMethod(object instance);
    internal delegate object CreateFromStringMethod(string args);
    internal delegate object Getter(object instance);
    internal delegate void Setter(object instance, object value);
    internal delegate void StaticInitializer();
}
