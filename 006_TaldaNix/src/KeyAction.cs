using TaldaNix.EnumItems;

namespace TaldaNix
{
    /// <summary>
    /// Действие, назначенное клавише (KeyBinding.Action). Тексты показывают диалог назначения
    /// клавиш и таблица привязок.
    /// </summary>
    internal enum KeyAction
    {
        /// <summary>Нет действия.</summary>
        [Text("Нет")] None,
        /// <summary>Выполнить операцию с ID = KeyBinding.Id.</summary>
        [Text("Выполнить операцию")] Operation,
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
