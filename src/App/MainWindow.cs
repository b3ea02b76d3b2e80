using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using net.obrenor.Ext;

namespace App
{
	public sealed partial class MainWindow : Window, IComponentConnector
	{
		private volatile int fileCount;

		private readonly DebouncedInvoker counterUpdater;

		internal Image imageY;

		internal Image imageX;

		internal TextBlock hintText;

		internal TextBlock counterText;

		private bool _contentLoaded;

		private readonly TranslateTransform imageXTransform = new TranslateTransform();

		private readonly TranslateTransform imageYTransform = new TranslateTransform();

		private readonly List<string> foundFiles = new List<string>();

		private readonly Random random = new Random();

		public MainWindow()
		{
			InitializeComponent();
			imageX.RenderTransform = imageXTransform;
			imageY.RenderTransform = imageYTransform;
			counterUpdater = new DebouncedInvoker(Dispatcher, UpdateCounter);
		}

		private void OnDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				foundFiles.Clear();
				SetFileCount(0);
				AllowDrop = false;
				ProcessDroppedFiles(((IEnumerable<string>)e.Data.GetData(DataFormats.FileDrop)).GetEnumerator());
			}
		}

		private void OnFileFound(FileInfo file, object state)
		{
			foundFiles.Add(file.FullName);
			SetFileCount(GetFileCount() + 1);
		}

		protected override void OnMouseEnter(MouseEventArgs e)
		{
			hintText.TextDecorations = TextDecorations.Underline;
			var animation = new DoubleAnimation(-7, 0, new Duration(TimeSpan.FromSeconds(0.39)))
			{
				EasingFunction = new BounceEase {EasingMode = EasingMode.EaseOut}
			};
			imageXTransform.BeginAnimation(TranslateTransform.XProperty, animation);
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			hintText.TextDecorations = null;
		}

		private int GetFileCount()
		{
			return fileCount;
		}

		private void SetFileCount(int value)
		{
			fileCount = value;
			counterUpdater.RequestRun();
		}

		private async void ProcessDroppedFiles(IEnumerator<string> files)
		{
			await AnimationHelpers.SwitchToThreadPool;
			if (files.MoveNext())
			{
				await TaskExtensions.AsAwaitable(FileScanner.ScanFiles<bool>(files.Current, OnFileFound, false, null, default(CancellationToken)));
				ProcessDroppedFiles(files);
			}
			else
			{
				await Dispatcher;
				AllowDrop = true;
			}
		}

		private async void OnDiceClick(object sender, RoutedEventArgs e)
		{
			if (!AllowDrop)
			{
				return;
			}
			AllowDrop = false;
			var animation = new DoubleAnimation(-11, 0, new Duration(TimeSpan.FromSeconds(0.39)))
			{
				EasingFunction = new BounceEase {EasingMode = EasingMode.EaseOut}
			};
			imageYTransform.BeginAnimation(TranslateTransform.YProperty, animation);
			await AnimationHelpers.SwitchToThreadPool;
			OpenRandomFile();
			await Dispatcher;
			AllowDrop = true;
		}

		private void OpenRandomFile()
		{
			if (foundFiles.Count > 0)
			{
				// Process.Start with a file path goes through the shell, so the file opens in its
				// default program.
				Process.Start(foundFiles[random.Next(foundFiles.Count)]);
			}
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		public void InitializeComponent()
		{
			if (_contentLoaded)
			{
				return;
			}
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/-=ะลำ;ท๗box;v1.2.3;author=Ola Brenner =-;2-in-1 UltraCompresor;FileDice;v1.2.3;; componen" + "t/mainwindow.xaml", UriKind.Relative);
			Application.LoadComponent(this, resourceLocator);
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		internal Delegate CreateEventDelegate(Type delegateType, string handler)
		{
			return Delegate.CreateDelegate(delegateType, this, handler);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		void IComponentConnector.Connect(int connectionId, object target)
		{
			switch (connectionId)
			{
			case 1:
				((MainWindow)target).Drop += OnDrop;
				break;
			case 2:
				imageY = (Image)target;
				break;
			case 3:
				((Button)target).Click += OnDiceClick;
				break;
			case 4:
				imageX = (Image)target;
				break;
			case 5:
				hintText = (TextBlock)target;
				break;
			case 6:
				counterText = (TextBlock)target;
				break;
			default:
				_contentLoaded = true;
				break;
			}
		}

		private void UpdateCounter()
		{
			counterText.Text = GetFileCount().ToString();
		}
	}
}
