/*
 * Picks a data template by the exact runtime type of the item, from a type-to-template map filled
 * in XAML through the Content attribute.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Metadata;

namespace RALBENOR.Pages.TemplateSelectors;

public sealed class TypeTemplateSelector : IDataTemplate
{
    private readonly Dictionary<Type, IDataTemplate> _templates = new();

    [Content]
    public Dictionary<Type, IDataTemplate> Templates => _templates;

    public Control? Build(object? data)
    {
        Control? control = null;

        if(data != null)
        {
            Type type = data.GetType();
            // The indexer throws for unregistered types, so Build relies on Match having returned
            // true first; subclasses of a registered type do not match.
            control = Templates[type].Build(data);
        }

        return control;
    }

    public bool Match(object? data) => data != null && Templates.ContainsKey(data.GetType());
}
