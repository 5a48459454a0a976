using System;
using Garvetix.Gui;
using Garvetix.Input;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui.Crew
{
	/// <summary>
	/// One row of a transfer window: the amount of one thing (crew, a resource type) held by the
	/// left and the right ship, and arrow buttons that set how much moves between them (five with the
	/// transfer-five key held). A positive Delta moves from the left ship to the right one, a
	/// negative Delta the other way. Update is called every frame with the ships' figures and keeps
	/// Delta within what can be moved.
	/// </summary>
	internal class TransferWidget<T> : LayoutBox
	{
		private readonly int _step, _largeStep;
		private readonly Func<int, string> _formatAmount;
		private readonly Label _amount1Lbl, _amount2Lbl, _deltaLbl;
		private readonly Button _takeLargeBtn, _takeBtn, _giveBtn, _giveLargeBtn;
		private int _amount1, _amount2;
		private int _minDelta = int.MinValue, _maxDelta = int.MaxValue;

		/// <param name="resourceType">What is moved; handed back by ResourceType.</param>
		/// <param name="name">Shown beside the icon.</param>
		/// <param name="step">What one arrow click moves.</param>
		/// <param name="largeStep">What one double-arrow click moves.</param>
		/// <param name="formatAmount">How amounts are written; null writes the plain number.</param>
		/// <param name="description">The row's tooltip, if any.</param>
		public TransferWidget(T resourceType, ITextProvider name, ISprite icon, int step, int largeStep,
			Func<int, string> formatAmount = null, ITextProvider description = null)
		{
			ResourceType = resourceType;
			_step = step;
			_largeStep = largeStep;
			_formatAmount = formatAmount ?? (amount => amount.ToString());

			CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			Height = 40;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			Children.WidgetPadding = new Vector2(5);
			if (description != null)
			{
				ToolTips.TextProvider = description;
			}

			var iconImg = new Image(icon) { Width = 32 };
			AddChild(iconImg);

			var nameLbl = new Label { Width = 130, TextProvider = name };
			AddChild(nameLbl);

			_amount1Lbl = new Label { Width = 70 };
			AddChild(_amount1Lbl);

			_takeLargeBtn = AddStepButton("<<", -_largeStep);
			_takeBtn = AddStepButton("<", -_step);

			_deltaLbl = new Label { Width = 70 };
			AddChild(_deltaLbl);

			_giveBtn = AddStepButton(">", _step);
			_giveLargeBtn = AddStepButton(">>", _largeStep);

			_amount2Lbl = new Label { Width = 70 };
			AddChild(_amount2Lbl);

			RefreshLabels();
		}

		public T ResourceType { get; }

		/// <summary>
		/// What the player has set to move from the left ship to the right one (negative: from the
		/// right to the left), counting what is already on its way.
		/// </summary>
		public int Delta
		{
			get => _delta;
			set
			{
				_delta = value;
				RefreshLabels();
			}
		}
		private int _delta;

		/// <summary>What is already on its way from the left ship to the right one (negative: the other way).</summary>
		public int InProgress { get; private set; }

		/// <summary>
		/// Takes the ships' figures. amount is what the ship shows, sendable what may leave it,
		/// held what counts against its capacity; inProgress is what already moves from the left
		/// ship to the right one, and maxAmount bounds the move either way. Delta is clamped to what
		/// the sending ship can give and the receiving ship can take, never past what is in progress.
		/// </summary>
		public void Update(int amount1, int sendable1, int held1, int capacity1,
			int amount2, int sendable2, int held2, int capacity2,
			int inProgress, int maxAmount)
		{
			_amount1 = amount1;
			_amount2 = amount2;
			// Delta counts what is on its way, so it moves with it.
			_delta += inProgress - InProgress;
			InProgress = inProgress;

			_maxDelta = Math.Max(Math.Min(Math.Min(sendable1, capacity2 - held2), maxAmount), 0);
			_minDelta = -Math.Max(Math.Min(Math.Min(sendable2, capacity1 - held1), maxAmount), 0);
			_maxDelta = Math.Max(_maxDelta, inProgress);
			_minDelta = Math.Min(_minDelta, inProgress);

			_delta = Math.Min(Math.Max(_delta, _minDelta), _maxDelta);
			RefreshLabels();
		}

		private Button AddStepButton(string text, int change)
		{
			var btn = new Button(WidgetRules.Instance.SquareButton) { Width = 32, Text = text };
			// With the transfer-five key held, a click moves five its way.
			btn.Clicked += (_, _) => Delta = Math.Min(Math.Max(_delta + (Inputs.Resources.Transfer5 ? Math.Sign(change) * 5 : change), _minDelta), _maxDelta);
			AddChild(btn);
			return btn;
		}

		private void RefreshLabels()
		{
			_amount1Lbl.Text = _formatAmount(_amount1 - _delta);
			_amount2Lbl.Text = _formatAmount(_amount2 + _delta);
			_deltaLbl.Text = _delta > 0 ? _formatAmount(_delta) + " →" : _delta < 0 ? "← " + _formatAmount(-_delta) : "";
			_takeLargeBtn.SelfInputActive = _takeBtn.SelfInputActive = _delta > _minDelta;
			_giveBtn.SelfInputActive = _giveLargeBtn.SelfInputActive = _delta < _maxDelta;
		}
	}
}
