/*
 * Six identical factory methods each build a new TextBlock whose text is bound to the Translation
 * property of its data context, and return it as a plain object. Each call creates a fresh
 * control, so no two list entries share one.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using RALBENOR.Utils;

namespace RALBENOR.Dialogs {
    public partial class PreferencesDialog : Window, IAvaloniaDialogWindowSizeWorkaround {
        private partial class ListItemTemplates {
            public static object s(IServiceProvider serviceProvider) {
                // The margin is 2 units on every side. Changing it here affects only controls from
                // this method, because the other five build their own.
                var textBlock = new TextBlock { Margin = new Thickness(2, 2, 2, 2) };
                // The binding resolves against the TextBlock's DataContext, so text appears only
                // once that context is set to an item.
                textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
                return textBlock;
            }
            /// <summary>
            /// This builds the same control as s. Each copy is separate, so editing one leaves the
            /// rest unchanged.
            /// </summary>
            public static object t(IServiceProvider serviceProvider) {
                var textBlock = new TextBlock { Margin = new Thickness(2, 2, 2, 2) };
                textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
                return textBlock;
            }
            public static object u(IServiceProvider serviceProvider) {
                var textBlock = new TextBlock { Margin = new Thickness(2, 2, 2, 2) };
                textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
                return textBlock;
            }
            public static object v(IServiceProvider serviceProvider) {
                var textBlock = new TextBlock { Margin = new Thickness(2, 2, 2, 2) };
                textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
                return textBlock;
            }
            public static object w(IServiceProvider serviceProvider) {
                var textBlock = new TextBlock { Margin = new Thickness(2, 2, 2, 2) };
                textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
                return textBlock;
            }
            public static object x(IServiceProvider serviceProvider) {
                var textBlock = new TextBlock { Margin = new Thickness(2, 2, 2, 2) };
                textBlock.Bind(TextBlock.TextProperty, new Binding("Translation"));
                return textBlock;
            }
        }
    }
}
