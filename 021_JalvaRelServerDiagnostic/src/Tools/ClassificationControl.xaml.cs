/*
 * Shows the leading classification outcomes of a PDDomainClassifierResult. Setting
 * ClassificationResult clears Info and starts a background task. That task reads the result limit
 * from ServerVariables.Factory once it is initialized, calls GetInfo, and posts the list back
 * through the Dispatcher. Sync then runs on the UI thread: it keeps the first items up to the
 * limit, marks the first as main, and rescales their percents to add up to 100. Exceptions in
 * either step are swallowed, which can leave Info empty or partly filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.PdExpert;
using JalvaRel.Server.DB;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace JalvaRel.Server.Diagnostic.Tools
{
	/// <summary>
	/// Логика взаимодействия для ClassificationControl.xaml
	/// </summary>
	public partial class ClassificationControl : UserControl
	{
		public static readonly DependencyProperty TextSizeProperty =
			DependencyProperty.Register("TextSize", typeof(int), typeof(ClassificationControl), new PropertyMetadata(16));
		public static readonly DependencyProperty DescriptionVisibleProperty =
			DependencyProperty.Register("DescriptionVisible", typeof(Visibility),
			typeof(ClassificationControl), new PropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty ClassificationResultProperty =
			DependencyProperty.Register("ClassificationResult", typeof(PDDomainClassifierResult), typeof(ClassificationControl),
			new PropertyMetadata(null, new PropertyChangedCallback(PropertyChangedCallback)));

		/// <summary>
		/// Static, so it affects every instance; when true, Sync keeps only the first item whatever
		/// MaxResults is.
		/// </summary>
		public static bool SinglePdResult
		{
			get; set;
		} = false;

		public uint MaxResults
		{
			get; set;
		} = 2;

		public ObservableCollection<PDDomainClassifierResult.Info> Info { get; } = new ObservableCollection<PDDomainClassifierResult.Info>();

		public ClassificationControl()
		{
			InitializeComponent();
		}

		public int TextSize
		{
			get { return (int)GetValue(TextSizeProperty); }
			set { SetValue(TextSizeProperty, value); }
		}

		public Visibility DescriptionVisible
		{
			get { return (Visibility)GetValue(DescriptionVisibleProperty); }
			set { SetValue(DescriptionVisibleProperty, value); }
		}

		public PDDomainClassifierResult ClassificationResult
		{
			get { return (PDDomainClassifierResult)GetValue(ClassificationResultProperty); }
			set { SetValue(ClassificationResultProperty, value); }
		}

		private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if(d as ClassificationControl is ClassificationControl classification)
			{
				classification.PropertyChangedCallback();
			}
		}

		private void PropertyChangedCallback()
		{
			Info.Clear();
			// The result is captured as task state at this moment, so a later change starts a
			// separate task with its own value.
			Task.Factory.StartNew(Process, ClassificationResult);
		}

		private void Process(object state)
		{
			try
			{
				if (ServerVariables.Factory.WasInitialized)
				{
					MaxResults = ServerVariables.Factory.PDExpertResultCount;
				}

				if (state is PDDomainClassifierResult result)
				{
					Dispatcher.BeginInvoke(new Action<List<PDDomainClassifierResult.Info>> (Sync), result.GetInfo());
				}
			}
			catch { }
		}

		private void Sync(List<PDDomainClassifierResult.Info> classificationInfo)
		{
			try
			{
				Info.Clear();

				// A MaxResults of 0 still admits one item, because the limit is raised to at least
				// 1.
				var maxCount = Math.Max((int)MaxResults, 1);
				if (SinglePdResult)
				{
					// Zero still lets exactly one item through, because the limit check comes
					// after each add.
					maxCount = 0;
				}

				foreach (var item in classificationInfo)
				{
					item.IsMain = Info.Count == 0;
					Info.Add(item);

					if (Info.Count >= maxCount)
					{
						break;
					}
				}

				// Percents are rescaled over the kept items only, so two items at 30 and 10 become
				// 75 and 25.
				var sum = Info.Sum((i) => i.Percent);
				foreach (var item in Info)
				{
					item.Percent = item.Percent / sum * 100d;
				}
			}
			catch { }
		}
	}
}
