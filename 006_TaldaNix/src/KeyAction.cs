using TaldaNix.EnumItems;

namespace TaldaNix
{
    /// <summary>
    /// Действие, назначенное клавише (KeyBinding.Action). Тексты показывают диалог назначения
    /// клавиш и таблица привязок.
    /// </summary>
    internal enum KeyAction
    {
        /// <summary>
        /// Привязка без особого действия выполняет операцию с ID = KeyBinding.Id: None и Operation -
        /// одно значение (TradeWindow ищет операцию для None, настройки и диалог пишут Operation;
        /// новая привязка, default(KeyBinding), - тоже операция).
        /// </summary>
        [Text("Выполнить операцию")] None,
        [Text("Выполнить операцию")] Operation = None,
        [Text("Блокировать клавиатуру")] KeyOpBlock,
        [Text("Разблокировать клавиатуру")] KeyOpUnblock,
        [Text("Центрировать спрэд")] CenterSpread,
        [Text("Страница вверх")] PageUp,
        [Text("Страница вниз")] PageDown,
        [Text("Увеличить масштаб")] ScaleUp,
        [Text("Уменьшить масштаб")] ScaleDown,
        /// <summary>Прокрутить назад набор кластеров с ID = KeyBinding.Id.</summary>
        [Text("Прокрутить кластеры назад")] ClustersBkwd,
        /// <summary>Прокрутить вперед набор кластеров с ID = KeyBinding.Id.</summary>
        [Text("Прокрутить кластеры вперед")] ClustersFwd,
        /// <summary>Очистить набор кластеров с ID = KeyBinding.Id.</summary>
        [Text("Очистить набор кластеров")] ClustersClear,
        // Функциональные клавиши окна (TaldaNixWorkspace.FKey...)
        [Text("Главное окно")] FShowMain,
        [Text("Сохранить настройки")] FSaveSettings,
        [Text("Загрузить настройки")] FLoadSettings,
        [Text("Настройки / закрыть окно")] FCfgOrClose,
        [Text("Журнал сделок")] FTradeLog,
        [Text("Эмулятор")] FEmulator,
        [Text("Редактор позиции")] FPosEditWindow,
        [Text("Очистить графики")] FClearGraphics,
        [Text("Очистить уровни")] FClearLevels,
        [Text("Меню окна")] FShowMenu
    }
}
