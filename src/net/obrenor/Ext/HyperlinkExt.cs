/*
 * An attached bool property that, when set to true on a Hyperlink, makes a click start a process
 * with the link's absolute URI. Setting it back to false detaches that handler again. Objects that
 * are not a Hyperlink accept the value, but nothing else happens.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace net.obrenor.Ext
{
	public static partial class HyperlinkExt
	{
		public static readonly DependencyProperty cProcessStartUri_bProperty;

		static HyperlinkExt()
		{
			// The default is false, so the change callback runs only when a Hyperlink is first set
			// to true.
			cProcessStartUri_bProperty = DependencyProperty.RegisterAttached("cProcessStartUri_b", typeof(bool), typeof(HyperlinkExt), new PropertyMetadata(false, InstanceHolder.Instance.OnProcessStartUriChanged));
		}

		public static bool GetcProcessStartUri_b(DependencyObject dependencyObject)
		{
			return (bool)dependencyObject.GetValue(cProcessStartUri_bProperty);
		}

		public static void SetcProcessStartUri_b(DependencyObject dependencyObject, bool value)
		{
			if (value != GetcProcessStartUri_b(dependencyObject))
			{
				dependencyObject.SetValue(cProcessStartUri_bProperty, value);
			}
		}

		private static void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Process.Start(e.Uri.AbsoluteUri);
			// Marking the event handled keeps the hyperlink from also navigating on its own.
			e.Handled = true;
		}

		[Serializable]
		private sealed partial class InstanceHolder
		{
			public static readonly InstanceHolder Instance = new InstanceHolder();

			internal void OnProcessStartUriChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
			{
				var hyperlink = dependencyObject as Hyperlink;
				if (hyperlink == null)
				{
					return;
				}
				// Each true-to-false change removes the one handler that the earlier false-to-true
				// change added.
				if ((bool)e.NewValue)
				{
					hyperlink.RequestNavigate += OnRequestNavigate;
				}
				else
				{
					hyperlink.RequestNavigate -= OnRequestNavigate;
				}
			}
		}
	}
}
