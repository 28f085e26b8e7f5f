/*
 * Draws a horizontal strip of clusters that aggregate incoming deals by time, volume, price range,
 * deal count or delta, with one legend per cluster, and lets the user scroll it. Deals and
 * open-interest updates arrive through DealHandler and AuxInfoHandler, which either add to the
 * current cluster or open new ones through CreateCluster. CreateCluster keeps the clusters and
 * legends collections the same length and order, with the oldest at index 0. HorizontalScrolling
 * moves both containers together and keeps their X offset between the view width and maxViewWidth,
 * so the newest cluster sits at the right edge unless the user scrolls back. UpdateSettings
 * chooses between a full Rebuild, re-setup of clusters or legends, and a data source reconnect.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TaldaNix.Data;
using TaldaNix.Data.History;
using TaldaNix.Workspace.ClusterSet;
using TaldaNix.View.Clusters.Internals;

namespace TaldaNix.View.Clusters
{
    /// <summary>
    /// Disposable so Dispose can detach the history handler, drop the stream subscriptions and
    /// remove the vertical scrolling subscription taken in the constructor.
    /// </summary>
    sealed class ClusterSetElement : FrameworkElement, IDisposable
    {
        #region Поля и свойства

        /// <summary>
        /// Replaced on each reconnect; its Security is the instrument that the deal and aux streams
        /// are subscribed and unsubscribed with.
        /// </summary>
        HistoryHandler hh;
        ClusterSetScheme scheme;
        ClusterSetSettings settings;
        /// <summary>
        /// Layout bases shared by every new Cluster and Legend; RebuildClusters and RebuildLegends
        /// replace them and set up all existing children again.
        /// </summary>
        CCellBasis cCellBasis;
        CBodyBasis cBodyBasis;
        LegendBasis legendBasis;

        readonly ViewManager vmgr;
        readonly HGridLines hGrid;
        readonly StateIndicator stateIndicator;
        /// <summary>
        /// Time of the last handled deal; DateTime.MaxValue (set on history start and in Clear)
        /// makes the next deal open a new cluster in DealHandler.
        /// </summary>
        DateTime lastDateTime;
        /// <summary>
        /// Largest allowed container X offset: MaxCount cluster widths plus one right padding,
        /// recomputed in Rebuild.
        /// </summary>
        double maxViewWidth;
        /// <summary>
        /// Newest cluster, which receives deals; the constructor's instance is never added to the
        /// visual children and only gives the handlers a current cluster before the first
        /// CreateCluster.
        /// </summary>
        Cluster cCluster;
        Legend cLegend;
        /// <summary>
        /// Children sit at negative X, newest at -ClusterWidth and older ones further left, so a
        /// container offset equal to the view width aligns the newest cluster with the right edge.
        /// </summary>
        ContainerVisual clusters, legends;
        /// <summary>
        /// Last nonzero open interest seen; 0 means none yet, so the first value produces no
        /// change.
        /// </summary>
        int lastOI;

        readonly VisualCollection children;
        /// <summary>
        /// WPF renders and hit-tests only the visuals reported through these two overrides.
        /// </summary>
        protected override int VisualChildrenCount
        { get{ return children.Count; } }
        protected override Visual GetVisualChild(int index)
        { return children[index]; }

        public int Id
        { get { return settings.Id; } }

        #endregion

        #region Конструкторы

        public ClusterSetElement(ViewManager vmgr, ClusterSetScheme scheme, ClusterSetSettings settings)
        {
            this.vmgr = vmgr;
            this.scheme = scheme;
            this.settings = settings;
            this.cCellBasis = new CCellBasis(vmgr, scheme, settings);
            this.cBodyBasis = new CBodyBasis(vmgr, scheme, settings);
            this.legendBasis = new LegendBasis(vmgr, scheme, settings);
            ClipToBounds = true;

            // Визуальные дети
            children = new VisualCollection(this);
            // Adding order sets drawing order: grid lines under the clusters, legends above them.
            children.Add(hGrid = new HGridLines(vmgr, true));
            children.Add(clusters = new ContainerVisual());
            children.Add(legends = new ContainerVisual());
            stateIndicator = new StateIndicator(vmgr, children);

            cCluster = new Cluster(cCellBasis, cBodyBasis, settings, vmgr, DateTime.MaxValue, 0);
            cLegend = new Legend(vmgr, cCluster, legendBasis, settings);

            // Needs the containers created above; sets maxViewWidth and the vertical offset before
            // any scrolling happens.
            Rebuild();

            // Подписываемся
            vmgr.VerticalScrolling += UpdateOffset;

            // Присваиваем размеры
            Width = settings.ElementWidth;
            
            // Подключение источников данных
            ConnectDataSource();
        }

        #endregion
        
        #region Реализация IDisposable

        public void Dispose()
        {
            DisconnectDataSource(); // Отписываемся если можно
            vmgr.VerticalScrolling -= UpdateOffset;
            hGrid.Dispose();
        }

        #endregion

        #region Методы

        /// <summary>
        /// DealHandler goes to the history handler together with the two load callbacks, which turn
        /// the live subscriptions off while loading and back on after it.
        /// </summary>
        void ConnectDataSource()
        {
            // Подготовка HistoryHandler-а
            hh = vmgr.DataProvider.CreateHistoryHandler(vmgr.Settings.Security, DealHandler,
                OnHistoryLoadStarting, OnHistoryLoadFinished);
        }

        /// <summary>
        /// Both stream kinds are unsubscribed because OnHistoryLoadFinished may have subscribed
        /// either of them.
        /// </summary>
        void DisconnectDataSource()
        {
            vmgr.DataProvider.DetachHistoryHandler(hh);
            vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals, hh.Security, DealHandler);
            vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.AuxInfo, hh.Security, AuxInfoHandler);
        }

        public void UpdateSettings(ClusterSetScheme scheme, ClusterSetSettings settings, ViewContextEventArgs e)
        {
            this.scheme = scheme;
            var oldSettings = this.settings;
            this.settings = settings;

            // Сохранение локальных настроек
            if (e.SaveLocalSettings)
            {
                // Keeps the width per cell text when the cell count changes: 60 pixels for 3 texts
                // becomes 20 per text, and then 40 for 2 new texts.
                var w = oldSettings.ClusterWidth;
                if (oldSettings.CellTexts.Length != 0) w /= oldSettings.CellTexts.Length;
                if (settings.CellTexts.Length != 0) w *= settings.CellTexts.Length;
                settings.ClusterWidth = Math.Round(w);
                // The old element width is kept; without local saving, the new settings' width is
                // applied directly.
                settings.ElementWidth = oldSettings.ElementWidth;
            }
            else Width = settings.ElementWidth;

            // Проверка ширины кластера
            var minWidth = CCellBasis.ClusterMinWidth(scheme);
            // Widths below the scheme's minimum are raised to it, both here and in ResizeCluster.
            if (settings.ClusterWidth < minWidth)
                settings.ClusterWidth = minWidth;

            // Состав изменений определяет, что нужно сделать
            if (e.SchemeChanged || settings.MaxCount != oldSettings.MaxCount || settings.ClusterWidth != oldSettings.ClusterWidth)
            {
                Rebuild();
                // A zero delta only clamps the current offset again against the new maxViewWidth.
                HorizontalScrolling(0d);    // Для пересчёта ElementWidth по размеру окна
            }
            else
            {
                // Определяем изменение layout-а ячеек кластера
                var reCCell = false;
                // Cell layout counts as changed if the number of cell texts differs, or if any
                // pair at the same index differs in type, minimum value, alignment, mark or mark
                // ratio.
                if (settings.CellTexts.Length != oldSettings.CellTexts.Length)
                    reCCell = true;
                else
                {
                    for (var i = 0; i < settings.CellTexts.Length; ++i)
                    {
                        var newCT = settings.CellTexts[i];
                        var oldCT = oldSettings.CellTexts[i];
                        if (newCT.Type != oldCT.Type ||
                            newCT.MinValue != oldCT.MinValue ||
                            newCT.Align != oldCT.Align ||
                            newCT.Mark != oldCT.Mark ||
                            newCT.MarkRatio != oldCT.MarkRatio)
                        {
                            reCCell = true;
                            break;
                        }
                    }
                }

                // Определяем изменение тела кластеров
                if (reCCell ||
                    settings.ShowBack != oldSettings.ShowBack ||
                    settings.CellFill != oldSettings.CellFill ||
                    settings.CellFillVolume1 != oldSettings.CellFillVolume1 || settings.CellFillVolume2 != oldSettings.CellFillVolume2 ||
                    settings.CellFillAutoVolume != oldSettings.CellFillAutoVolume ||
                    settings.CellFillOpacity != oldSettings.CellFillOpacity)
                    RebuildClusters();

                // Определяем изменения в легенде
                if (!(settings.Legend.Equals(oldSettings.Legend) && settings.ShowGrid == oldSettings.ShowGrid))
                    RebuildLegends();
            }

            // Необходимы операции с источником данных
            if (e.SecurityChanged ||
                settings.MaxCount > oldSettings.MaxCount ||
                settings.ClusterBase != oldSettings.ClusterBase ||
                settings.ClusterSize != oldSettings.ClusterSize)
            {
                // Reconnecting reloads the data; a smaller MaxCount needs no reload because
                // Rebuild only trims the oldest clusters.
                DisconnectDataSource();
                ConnectDataSource();
            }
        }

        void OnHistoryLoadStarting(bool historyIsExpected)
        {
            // Live streams are dropped while history loads and are subscribed again only in
            // OnHistoryLoadFinished.
            stateIndicator.ShowLoading();

            // Отписываемся от инструментов
            vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals, hh.Security, DealHandler);
            vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.AuxInfo, hh.Security, AuxInfoHandler);

            // Очищаем историю, если это предусмотрено
            lastDateTime = DateTime.MaxValue;
            // Clusters are kept unless history is expected and the scheme asks for clearing;
            // lastDateTime is reset either way, so the next deal still opens a new cluster.
            if (historyIsExpected && scheme.ClearOnConnect)
            {
                lastOI = 0;
                clusters.Children.Clear();
                legends.Children.Clear();
            }
        }

        void OnHistoryLoadFinished()
        {
            // Подписываемся на инструменты
            vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.Deals, hh.Security, DealHandler);
            vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.AuxInfo, hh.Security, AuxInfoHandler);

            stateIndicator.HideLoading();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            var newSize = sizeInfo.NewSize;
            if (sizeInfo.WidthChanged)
            {
                // Shifts the offset by the width change so the clusters keep their position
                // relative to the right edge; HorizontalScrolling then clamps it to the new width.
                HorizontalScrolling(newSize.Width - sizeInfo.PreviousSize.Width);  // Корректируем смещение
                settings.ElementWidth = newSize.Width;
            }
            if (sizeInfo.HeightChanged)
            {
                // Если меняется высота, то перестраиваем легенды, поскольку
                // высота легенд может зависеть от высоты (например, вертик. размещение)
                RebuildLegends();
            }
            hGrid.ResizeView(newSize.Width);
            stateIndicator.SetSize(newSize);
            base.OnRenderSizeChanged(sizeInfo);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The transparent fill over the whole area makes empty parts hit-testable, so a mouse
            // press anywhere on the element starts drag scrolling.
            var r = RenderSize; // Для избежания ненужных вызовов _get-а
            // Очищаем
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0d, 0d, r.Width, r.Height));
            // Вызываем базовый метод
            base.OnRender(drawingContext);
        }

        #endregion

        #region Скроллинг

        // Смещает элемент по горизонтали
        void HorizontalScrolling(double offset)
        {
            // The argument is a delta, and positive values scroll back toward older clusters. With
            // a view of 300 and maxViewWidth 1000, X 300 plus 20 gives 320 and shows clipping,
            // while X 300 minus 20 gives 280, which snaps back to 300.
            offset += clusters.Offset.X;
            var vw = RenderSize.Width;
            // When every cluster fits (maxViewWidth not above the view width), scrolling back is
            // impossible and the offset stays at the view width.
            if (offset <= vw || maxViewWidth <= vw)
            {
                offset = vw;
                stateIndicator.HideClipping(); // Если упёрлись в правый край - убираем клипинг
            }
            else
            {
                if (offset > maxViewWidth) offset = maxViewWidth;
                stateIndicator.ShowClipping();	// Отображаем клипинг
            }
            // Clusters also take the shared vertical base; legends move only horizontally.
            clusters.Offset = new Vector(offset, vmgr.BaseY);
            legends.Offset = new Vector(offset, 0d);
        }

        // Обновляет вертикальное смещение
        void UpdateOffset()
        {
            // Runs on the view manager's vertical scrolling; keeps X and applies the new BaseY.
            clusters.Offset = new Vector(clusters.Offset.X, vmgr.BaseY);
        }

        public void ResizeElement(double delta)
        {
            var vw = RenderSize.Width;
            // A delta that would take the width to zero or below sets it to 0.
            if (vw > -delta) Width = vw + delta;
            else Width = 0d;
        }

        // delta - в пикселах
        public void ResizeCluster(double delta)
        {
            var vw = RenderSize.Width;
            // With no rendered width there is no count of visible clusters, so the delta resizes
            // the element instead.
            if (vw <= 0.0) { ResizeElement(delta); return; }

            var w = settings.ClusterWidth;
            // Number of clusters visible, possibly fractional; the pixel delta is spread over
            // them. With a view of 300 and a width of 20, cstep is 15, and a delta of 30 gives
            // round(20 + 2) = 22.
            var cstep = vw / w;

            settings.ClusterWidth = Math.Round(w + (delta / cstep));

            // Кластер не должен стать меньше минимума
            var minCW = CCellBasis.ClusterMinWidth(scheme);
            if (settings.ClusterWidth < minCW)
                settings.ClusterWidth = minCW;

            Rebuild();

            // The scroll position is mapped from the old width to the new one. The fractional
            // cluster is split, from the right, into right padding, body and left padding,
            // weighted k3, k2 and k1; paddings keep their pixel size, while the body takes the new
            // width.
            var cPadding = scheme.CellLeftPadding + scheme.CellRightPadding;
            var k1 = scheme.CellLeftPadding / w;            // вес левого паддинга
            var k2 = (w - cPadding) / w;                    // вес тела
            var k3 = scheme.CellRightPadding / w;           // вес правого паддинга
            var offset = clusters.Offset.X - vw;
            var _ofs = offset / w;
            var i = Math.Floor(_ofs);
            double j, j1;
            j1 = j = i;
            var f = _ofs - j;
            // Trace with old width 20, paddings 2 and 2, and offset 50: _ofs is 2.5, f is 0.5 ≥ k3
            // 0.1, so i = 3 and f = 0.4 < k2 0.8, so j1 = 2.5 and j = 2.
            if (f >= k3)
            {
                ++i; f -= k3;
                if (f >= k2)
                {
                    ++j1; f -= k2;
                    j += f / k1;
                }
                else
                {
                    j1 += f / k2;
                }
            }
            else
            {
                i += f / k3;
            }
            // For the trace, a new width of 22 gives 2.5·18 + 2·2 + 3·2 = 55, a 5-pixel scroll.
            // The element width then becomes round(22·15) = 330, so the same number of clusters
            // stays visible.
            var newOffset = Math.Round(
                j1 * (settings.ClusterWidth - cPadding) +
                j * scheme.CellLeftPadding +
                i * scheme.CellRightPadding);

            // Корректируем смещение
            HorizontalScrolling(newOffset - offset);
            // Задаём конечный размер элемента
            Width = Math.Round(settings.ClusterWidth * cstep);
        }

        /// <summary>
        /// Snaps the width to whole clusters plus one right padding, capped at maxViewWidth. A
        /// width of 305 with clusters of 20 and padding 2 gives round(15.25)·20 + 2 = 302, a delta
        /// of -3.
        /// </summary>
        public void RoundElementWidth()
        {
            var w = RenderSize.Width;
            double dstW;
            if (w > maxViewWidth) dstW = maxViewWidth;
            else dstW = Math.Round(w / settings.ClusterWidth) * settings.ClusterWidth + scheme.CellRightPadding;
            ResizeElement(dstW - w);
        }

        /// <summary>
        /// Moves one cluster toward older data; ScrollFwd moves one toward the newest, and
        /// HorizontalScrolling clamps both.
        /// </summary>
        public void ScrollBkwd()
        {
            HorizontalScrolling(settings.ClusterWidth);
        }
        public void ScrollFwd()
        {
            HorizontalScrolling(-settings.ClusterWidth);
        }

        #endregion

        #region Остальные методы

        /// <summary>
        /// cCluster is left as it is; resetting lastDateTime makes the next deal open a fresh
        /// visible cluster.
        /// </summary>
        public void Clear()
        {
            lastDateTime = DateTime.MaxValue;
            clusters.Children.Clear();
            legends.Children.Clear();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Drag scrolling is wired only from a left press until the view manager reports lost
            // mouse capture, which removes both handlers again.
            vmgr.HorizontalScrolling += HorizontalScrolling;
            vmgr.LostMouseCapture += vmgr_LostMouseCapture;
            base.OnMouseLeftButtonDown(e);
        }

        void vmgr_LostMouseCapture(object sender, MouseEventArgs e)
        {
            vmgr.HorizontalScrolling -= HorizontalScrolling;
            vmgr.LostMouseCapture -= vmgr_LostMouseCapture;
        }

        /// <summary>
        /// Positions match CreateCluster: index 0 (oldest) at -Count·ClusterWidth and the last one
        /// at -ClusterWidth. Clusters created later use the new bases.
        /// </summary>
        void RebuildClusters()
        {
            cCellBasis = new CCellBasis(vmgr, scheme, settings);
            cBodyBasis = new CBodyBasis(vmgr, scheme, settings);

            // Перестроить рендеры кластеров
            int i = -clusters.Children.Count;
            foreach (Cluster cl in clusters.Children)
            {
                cl.Offset = new Vector(settings.ClusterWidth * i++, 0d);
                cl.Setup(cCellBasis, ref cBodyBasis, settings);
            }
        }

        /// <summary>
        /// Uses the same index-to-offset rule as RebuildClusters, so each legend stays aligned with
        /// its cluster.
        /// </summary>
        void RebuildLegends()
        {
            legendBasis = new LegendBasis(vmgr, scheme, settings);

            // Пересобрать рендеры легенд
            int i = -legends.Children.Count;
            foreach (Legend lg in legends.Children)
            {
                lg.Offset = new Vector(settings.ClusterWidth * i++, 0d);
                lg.Setup(legendBasis, settings);
            }
        }

        // Перестроить эелемент
        void Rebuild()
        {
            // Рассчитываем место под паддинг и ограничиваем
            maxViewWidth = scheme.CellRightPadding + settings.ClusterWidth * settings.MaxCount;

            // Если есть лишние кластеры - удаляем
            if (clusters.Children.Count > settings.MaxCount)
            {
                // The oldest entries are at the front, so trimming drops history from the left.
                // Legends are trimmed by the same count to stay paired with their clusters.
                var cnt = clusters.Children.Count - settings.MaxCount;
                clusters.Children.RemoveRange(0, cnt);
                legends.Children.RemoveRange(0, cnt);
            }

            // Резервируем
            clusters.Children.Capacity = settings.MaxCount;
            legends.Children.Capacity = settings.MaxCount;

            RebuildClusters();
            RebuildLegends();

            UpdateOffset();
        }

        void CreateCluster(DateTime dateTime, int openPrice)
        {
            // Trims to MaxCount - 1 so the new cluster fits: with MaxCount 50 and 50 clusters, one
            // is removed.
            var removeCnt = settings.MaxCount - 1;
            if (clusters.Children.Count > removeCnt)
            {
                int cnt = clusters.Children.Count - removeCnt;
                clusters.Children.RemoveRange(0, cnt);
                legends.Children.RemoveRange(0, cnt);
            }

            var offset = new Vector(settings.ClusterWidth, 0d);
            // Every existing pair moves one width left to make room for the new one at
            // -ClusterWidth.
            for (int i = 0; i < clusters.Children.Count; ++i)
            {
                ((Cluster) clusters.Children[i]).Offset -= offset;
                ((Legend) legends.Children[i]).Offset -= offset;
            }

            offset.X = -settings.ClusterWidth;
            cCluster = new Cluster(cCellBasis, cBodyBasis, settings, vmgr, dateTime, openPrice);
            cCluster.Offset = offset;
            clusters.Children.Add(cCluster);

            cLegend = new Legend(vmgr, cCluster, legendBasis, settings);
            cLegend.Offset = offset;
            legends.Children.Add(cLegend);
        }

        /// <summary>
        /// Closes the current cluster at exactly ClusterSize when csize leaves room. Part of the
        /// deal fills it, the rest is returned through deal, and then a new cluster opens at the
        /// deal's time and price. If there is no room, it only opens the new cluster.
        /// </summary>
        void CreateCluster(int csize, ref Deal deal, ref int oiChange)
        {
            var addSize = settings.ClusterSize - csize;
            if (addSize > 0)
            {
                var dTmp = deal.Separate(addSize);
                // Open-interest change is split in integer proportion: oiChange 10, addSize 30 and
                // Volume 50 give 6 to the filled cluster and leave 4 for the rest.
                var oiTmp = oiChange * addSize / deal.Volume;
                cCluster.Add(dTmp, oiTmp);
                deal = dTmp.Separate(deal.Volume - addSize);
                oiChange = oiChange - oiTmp;
            }
            CreateCluster(deal.DateTime, deal.Price);
        }

        void DealHandler(StreamData data)
        {
            var d = (Deal) data;
            int oiChange;
            // A deal without open interest adds no change. Otherwise the change is the difference
            // from the previous value, and it is 0 when no previous value exists.
            if (d.OI == 0)
                oiChange = 0;
            else
            {
                if (lastOI != 0) oiChange = d.OI - lastOI;
                else oiChange = 0;
                lastOI = d.OI;
            }

            // Если пришёл предыдущий день, то открываем новый кластер
            // DateTime - структура, поэтому ссылочных полей нет, lastDateTime ненулевая
            if (lastDateTime>d.DateTime)
            {
                // Cluster start is floored to a multiple of ClusterSize seconds: size 60 and a
                // deal at 10:00:45 give 10:00:00.
                if (settings.ClusterBase == ClusterBase.Time)
                {
                    long ssec = settings.ClusterSize * TimeSpan.TicksPerSecond;
                    CreateCluster( 
                        new DateTime(d.DateTime.Ticks / ssec * ssec),
                            d.Price);
                }
                else CreateCluster(d.DateTime, d.Price);
                // The open-interest difference across a backward time step is not counted in the
                // new cluster.
                oiChange = 0;
            }
            else switch (settings.ClusterBase)
            {
                // По времени
                case ClusterBase.Time:
                    long ssec = settings.ClusterSize * TimeSpan.TicksPerSecond;
                    // A new bucket opens once the deal is at least ClusterSize seconds past the
                    // current cluster's time. Gaps create no empty clusters.
                    if (d.DateTime.Ticks - cCluster.DateTime.Ticks >= ssec)
                        CreateCluster(new DateTime(d.DateTime.Ticks / ssec * ssec),
                            d.Price);
                    break;
                // По объёму
                case ClusterBase.Volume:
                    // Loops because one large deal can fill several clusters; each pass moves the
                    // filled part into the current cluster and keeps the remainder in d.
                    while (cCluster.Volume + d.Volume > settings.ClusterSize)
                        CreateCluster(cCluster.Volume, ref d, ref oiChange);
                    break;
                // По размаху цен
                case ClusterBase.Range:
                    // Opens a new cluster when the deal's price is more than ClusterSize beyond
                    // the current cluster's maximum or minimum.
                    if (cCluster.MaxPrice - d.Price > settings.ClusterSize ||
                        d.Price - cCluster.MinPrice > settings.ClusterSize)
                        CreateCluster(d.DateTime, d.Price);
                    break;
                // По количеству сделок
                case ClusterBase.Ticks:
                    // Counts deals already in the cluster, so the deal that reaches the limit goes
                    // into the new one.
                    if (cCluster.Ticks >= settings.ClusterSize)
                        CreateCluster(d.DateTime, d.Price);
                    break;
                // По абсолютной дельте
                case ClusterBase.Delta:
                    // Sells push delta down and buys push it up, and each side splits the deal
                    // once the absolute delta would pass ClusterSize.
                    if (d.Type == DealType.Sell)
                        while (d.Volume - cCluster.Delta > settings.ClusterSize)
                            CreateCluster(-cCluster.Delta, ref d, ref oiChange);
                    else
                        while (cCluster.Delta + d.Volume > settings.ClusterSize)
                            CreateCluster(cCluster.Delta, ref d, ref oiChange);
                    break;
            }

            // Whatever remains of the deal, possibly after splitting, goes into the current
            // cluster.
            cCluster.Add(d, oiChange);
            cLegend.EnqueueRefresh();
            lastDateTime = d.DateTime;
        }

        void AuxInfoHandler(StreamData data)
        {
            var d = (AuxInfo) data;
            // Only positive open interest is used; the first one only sets lastOI, and later ones
            // add the difference at the given price.
            if (d.OI > 0)
            {
                if (lastOI != 0)
                {
                    cCluster.AddOIChange(d.Price, d.OI - lastOI);
                    cLegend.EnqueueRefresh();
                }
                lastOI = d.OI;
            }
        }

        #endregion
    }
}
