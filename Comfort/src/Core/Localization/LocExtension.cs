/*
 * XAML markup extension that hands each use site a new LocProxy built from Key, set by the
 * constructor or property.
 */
using System;
using System.Windows.Markup;

namespace Comfort.Core.Localization;

[MarkupExtensionReturnType(typeof(LocProxy))]
public class LocExtension : MarkupExtension
{
    public string Key { get; set; } = "";
    public LocExtension() { }
    public LocExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider) => new LocProxy(Key);
}
