using System;

namespace TaldaNix.Windows.Main
{
	/// <summary>
	/// Окно, заголовок которого показывается на кнопке главного окна (WindowButton) вместо
	/// Window.Title; PublicTitleUpdated сообщает о его смене.
	/// </summary>
	internal interface IPublicTitle
	{
		string PublicTitle { get; }
		event Action PublicTitleUpdated;
	}
}
