namespace Garvetix.Modes.Pvp.Domination
{
	internal partial class CapturePointIcon
	{
		/// <summary>
		/// Owned points show the owned icon, neutral points the neutral one, in the colour of the
		/// owning team (the neutral colour for none).
		/// </summary>
		private void RefreshIcon()
		{
			Sprite.CopySpriteFrom(_curTeam >= 0 ? CapturePoint.Rules.OwnedIcon : CapturePoint.Rules.NeutralIcon);
			Sprite.Color = GameMode.GetTeamUIColor(_curTeam);
		}
	}
}
