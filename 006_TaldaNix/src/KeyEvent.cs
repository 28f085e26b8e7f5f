using TaldaNix.EnumItems;

namespace TaldaNix
{
    /// <summary>
    /// Событие клавиши, на которое назначено действие (KeyDownBindings и KeyUpBindings окна).
    /// </summary>
    internal enum KeyEvent
    {
        [Text("Нажатие")] Down,
        [Text("Отпускание")] Up
    }
}
