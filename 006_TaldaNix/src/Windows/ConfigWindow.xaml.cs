/*
 * Edits a private copy of a window's settings and hands a copy of it back on Apply. The
 * constructor clones wc.Settings, and each Init method loads one group of settings into controls
 * and observable collections. Each matching Apply method writes the controls back into the copy,
 * and buttonApply_Click passes a further clone to wc.ApplySettings. EnableApplyButton is attached
 * to the collections and, through ProcessChildren, to text boxes, toggle buttons and combo boxes,
 * so any edit re-enables Apply. The operation and cluster-set collections are shared with the
 * action items, key bindings and operation pickers, so removing an operation or set also drops the
 * key bindings that refer to it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TaldaNix.Data;
using TaldaNix.Context;
using TaldaNix.ObjItems;
using TaldaNix.Types;
using TaldaNix.Workspace;
using TaldaNix.Workspace.ClusterSet;
using TaldaNix.Workspace.Trading;
using TaldaNix.Windows.Config;
using TaldaNix.Windows.Config.Internals;
using TaldaNix.Windows.Controls;
using Clusters = TaldaNix.Windows.Config.Clusters;

namespace TaldaNix.Windows
{
    sealed partial class ConfigWindow: Window
    {
        /// <summary>
        /// Working cluster sets, each wrapping a clone of a stored set; also the item source of the
        /// rubber-set picker and passed to every KeyBindingItem.
        /// </summary>
        ObservableCollection<Clusters.ClusterSetItem> csItems;
        /// <summary>
        /// Working operations, shared with every ActionItem, KeyBindingItem and the operation
        /// pickers, so all of them see added, renamed or removed operations.
        /// </summary>
        ObservableCollection<OperationItem> operationItems;
        /// <summary>
        /// A blank placeholder entry followed by operationItems; it backs the close-position picker
        /// and the mouse-binding cells, where index 0 stands for no operation.
        /// </summary>
        CompositeCollection opChoiceItems;
        /// <summary>
        /// Cloned tone sources; edits stay here until ApplyTone copies them back.
        /// </summary>
        ObservableCollection<Workspace.MarketTone.ToneSource> toneSources;
        ObservableCollection<Workspace.GuideGraph.GuideSource> guideSources;
        /// <summary>
        /// Supplies the starting settings, the live work size, and receives the applied settings.
        /// </summary>
        readonly WindowContext wc;
        /// <summary>
        /// Working copy that the Init methods read and the Apply methods write; it is cloned in the
        /// constructor, so edits don't touch wc.Settings until Apply.
        /// </summary>
        readonly WindowSettings settings;
        /// <summary>
        /// False while the constructor loads values and while UpdateWorkSize syncs the work size,
        /// so those programmatic changes don't enable Apply.
        /// </summary>
        bool canEnableApplyButton;


        #region Cluster Sets

        /// <summary>
        /// Wraps a clone of each stored cluster set, so edits in the dialogs change only the
        /// copies; the rubber set is on when RubberClusterId is not 0.
        /// </summary>
        void InitClusters()
        {
            csItems=new ObservableCollection<Clusters.ClusterSetItem>();
            for(int i=0; i<settings.ClusterSets.Length; i++)
                csItems.Add(
                    new Clusters.ClusterSetItem(
                        settings.ClusterSets[i].Clone(),
                        settings.Security
                    )
                );
            // Attached after the initial adds, so loading the list doesn't count as an edit.
            csItems.CollectionChanged+=EnableApplyButton;
            clusterSets.ItemsSource=csItems;
            clusterSets.SelectionChanged+=UpdateCSButtons;
            rubberClusters.IsChecked=(settings.RubberClusterId!=0);
            rubberClusterSet.ItemsSource=csItems;
            rubberClusterSet.SelectedValue=settings.RubberClusterId;
            levelPrice.IsChecked=settings.HLevels.Price;
            levelSpread.IsChecked=settings.HLevels.Spread;
            levelOrders.IsChecked=settings.HLevels.Orders;
            levelPosition.IsChecked=settings.HLevels.Position;
            levelLimits.IsChecked=settings.HLevels.Limits;
        }


        /// <summary>
        /// Editing needs exactly one selected set; removing and moving work on any non-empty
        /// selection.
        /// </summary>
        void UpdateCSButtons(object sender, EventArgs e)
        {
            buttonEditCSet.IsEnabled=clusterSets.SelectedItems.Count==1;
            buttonRmvCSet.IsEnabled=buttonUpCSet.IsEnabled
                =buttonDownCSet.IsEnabled=(clusterSets.SelectedIndex>=0);
        }


        /// <summary>
        /// Starts at Count+1 and counts upward until the name is unused: with sets named with 1 and
        /// 3 and a count of 2, it tries 3, finds it taken, and takes 4.
        /// </summary>
        void buttonAddCSet_Click(object sender, RoutedEventArgs e)
        {
            // Названия наборов не должны повторяться
            int last=csItems.Count+1;
            string name;
            while(true)
            {
                name="Набор "+last;
                foreach(Clusters.ClusterSetItem i in csItems)
                    if(i.Source.Name==name) { name=null; break; }
                if(name!=null)
                    break;
                last++;
            }

            // Создание нового набора на основе выбранного
            Clusters.ClusterSetItem selected=
                clusterSets.SelectedItem as Clusters.ClusterSetItem;
            // With nothing selected the new set starts with no cells; otherwise it duplicates the
            // selected set under the new name.
            ClusterSetSettings ns;
            if(selected==null)
                ns=new ClusterSetSettings(name, new View.Clusters.CellText[0]);
            else
                ns=selected.Source.Dublicate(name);

            // Редактирование
            if(new Clusters.ClustersWindow(ns, settings.Security) {
                Owner=this
            }.ShowDialog()==true)
            {
                // The set is added only when the dialog returns true; on cancel the new settings
                // are dropped.
                selected=new Clusters.ClusterSetItem(ns, settings.Security);
                csItems.Add(selected);
                DataGridHelper.SelectAndFocus(clusterSets, selected);
            }
        }


        /// <summary>
        /// The dialog edits item.Source in place, so SourceUpdated refreshes the wrapper's display.
        /// </summary>
        void EditClusterSet(object sender, EventArgs e)
        {
            Clusters.ClusterSetItem item=
                clusterSets.SelectedItem as Clusters.ClusterSetItem;
            if(item==null) return;
            if(new Clusters.ClustersWindow(item.Source, settings.Security) {
                Owner=this
            }.ShowDialog()==true)
            {
                item.SourceUpdated();
                DataGridHelper.Focus(clusterSets);
                // An in-place edit raises no CollectionChanged, so Apply is enabled explicitly.
                EnableApplyButton(sender, e);
            }
        }


        void buttonRmvCSet_Click(object sender, RoutedEventArgs e)
        {
            // Each RemoveAt shifts the selection to the next selected row, so the loop runs until
            // nothing is selected. Each removal also fires CsItemsCollectionChangedB, which drops
            // key bindings that use the set.
            while(clusterSets.SelectedIndex>=0)
                csItems.RemoveAt(clusterSets.SelectedIndex);
        }


        void buttonUpCSet_Click(object sender, RoutedEventArgs e)
        {
            DataGridHelper.MoveSelectedItemsUp(clusterSets, csItems);
        }


        void buttonDownCSet_Click(object sender, RoutedEventArgs e)
        {
            DataGridHelper.MoveSelectedItemsDown(clusterSets, csItems);
        }


        /// <summary>
        /// Rebuilds the stored array in the order shown in the grid, taking each set from its
        /// wrapper.
        /// </summary>
        void ApplyClusters()
        {
            settings.ClusterSets=
                new Workspace.ClusterSet.ClusterSetSettings[csItems.Count];
            for(int i=0; i<csItems.Count; i++)
                settings.ClusterSets[i]=csItems[i].GetSet();

            // The rubber set id is kept only when the box is checked and a set is chosen;
            // otherwise it is stored as 0, meaning none.
            Clusters.ClusterSetItem rci=
                rubberClusterSet.SelectedItem as Clusters.ClusterSetItem;
            if(rubberClusters.IsChecked==true && rci!=null)
                settings.RubberClusterId=rci.Id;
            else
                settings.RubberClusterId=0;

            settings.HLevels.Price=(levelPrice.IsChecked==true);
            settings.HLevels.Spread=(levelSpread.IsChecked==true);
            settings.HLevels.Orders=(levelOrders.IsChecked==true);
            settings.HLevels.Position=(levelPosition.IsChecked==true);
            settings.HLevels.Limits=(levelLimits.IsChecked==true);
        }

        #endregion


        #region Generic

        /// <summary>
        /// Grid steps are stored in ticks and shown as prices; ApplyGeneric converts them back with
        /// GetTicks.
        /// </summary>
        void InitGeneric()
        {
            workSize.Value=settings.WorkSize;
            account.SelectedAccount=settings.Account;
            
            quoteFullVolume.Value=this.settings.OrderBook.FillVolume1;
            quoteFullVolume2.Value=this.settings.OrderBook.FillVolume2;
            quoteVolumeAlign.SelectedValue=this.settings.OrderBook.VolumeAlign;
            quoteSpreadPrices.IsChecked=this.settings.OrderBook.SpreadPrices;

            grid1.Value=settings.Security.GetPrice(settings.Grid1Step);
            // Handlers are attached after the values are loaded, so loading triggers no clamping.
            grid1.ValueChanged+=CheckGridValue;
            grid2.Value=settings.Security.GetPrice(settings.Grid2Step);
            grid2.ValueChanged+=CheckGridValue;

            quoteFullVolume.ValueChanged+=quoteFullVolume_ValueChanged;
            quoteFullVolume2.ValueChanged+=quoteFullVolume2_ValueChanged;
        }


        // Шаг сетки не может быть нулевым
        void CheckGridValue(object sender, EventArgs e)
        {
            // Clamps the step to one increment, which after InitPriceBox is one security step, so
            // the smallest grid is one tick.
            NumUpDown nud=sender as NumUpDown;
            if(nud!=null && nud.Value<nud.Increment) nud.Value=nud.Increment;
        }


        void SelectSecurity(object sender, RoutedEventArgs e)
        {
            MouseButtonEventArgs margs=e as MouseButtonEventArgs;
            // Mouse presses other than the left button are ignored; non-mouse routed events always
            // pass.
            if(margs!=null && margs.ChangedButton!=MouseButton.Left)
                return;
            SecListWindow w=new SecListWindow(settings.Security);
            w.Owner=this;
            // The security is replaced only when a different entry is picked. OnSecurityUpdated
            // then rescales the price boxes and refreshes the dependent items.
            if(w.ShowDialog()==true && settings.Security.Entry!=w.Security.Entry)
            {
                settings.Security=w.Security;
                OnSecurityUpdated();
            }
        }


        /// <summary>
        /// Keeps FillVolume1 &lt;= FillVolume2 by raising the second box. Its own handler then
        /// finds the pair ordered and changes nothing.
        /// </summary>
        void quoteFullVolume_ValueChanged(object sender, EventArgs e)
        {
            if(quoteFullVolume2.Value<quoteFullVolume.Value)
                quoteFullVolume2.Value=quoteFullVolume.Value;
        }


        /// <summary>
        /// The mirror rule: lowering the second volume below the first pulls the first down with
        /// it.
        /// </summary>
        void quoteFullVolume2_ValueChanged(object sender, EventArgs e)
        {
            if(quoteFullVolume.Value>quoteFullVolume2.Value)
                quoteFullVolume.Value=quoteFullVolume2.Value;
        }


        /// <summary>
        /// Box values are truncated to int.
        /// </summary>
        void ApplyGeneric()
        {
            settings.WorkSize=(int)workSize.Value;
            settings.Account=account.SelectedAccount;
         
            settings.OrderBook.FillVolume1=(int)quoteFullVolume.Value;
            settings.OrderBook.FillVolume2=(int)quoteFullVolume2.Value;
            // VolumeAlign is written only when an enum value is selected; with no selection the
            // previous value stays.
            if(quoteVolumeAlign.SelectedValue is QuoteVolumeAlign)
                settings.OrderBook.VolumeAlign=
                    (QuoteVolumeAlign)quoteVolumeAlign.SelectedValue;
            settings.OrderBook.SpreadPrices=(quoteSpreadPrices.IsChecked==true);

            settings.Grid1Step=settings.Security.GetTicks(grid1.Value);
            settings.Grid2Step=settings.Security.GetTicks(grid2.Value);
        }

        #endregion


        #region Operations

        /// <summary>
        /// Each stored operation becomes an OperationItem with its actions wrapped as ActionItems.
        /// Each action list is watched, so adding, removing or moving actions enables Apply.
        /// </summary>
        void InitOperations()
        {
            operationItems=new ObservableCollection<OperationItem>();
            OperationItem curOpItem;
            foreach(Operation op in settings.Operations.Values)
            {
                curOpItem=new OperationItem(op.Id, op.Name);
                foreach(OwnAction ac in op.Actions)
                    curOpItem.ActionItems.Add(
                        new ActionItem(ac, settings.Security, operationItems)
                    );
                curOpItem.ActionItems.CollectionChanged+=EnableApplyButton;
                operationItems.Add(curOpItem);
            }

            operationItems.CollectionChanged+=EnableApplyButton;

            // The placeholder has an empty Quid and an empty name, so pickers can show a blank
            // first row meaning no operation.
            opChoiceItems=new CompositeCollection();
            opChoiceItems.Add(new OperationItem(new Quid(), ""));
            opChoiceItems.Add(
                new CollectionContainer() { Collection=operationItems }
            );

            // Сортировка по имени операции
            operations.Items.SortDescriptions.
                Add(new SortDescription("Name", ListSortDirection.Ascending));
            // The sort is applied to the grid's view only; operationItems keeps its own order.
            operations.ItemsSource=operationItems;
        }


        /// <summary>
        /// Because the grid sorts by name, a renamed row can move. The scroll is deferred at
        /// Background priority so it runs after the commit and re-sort.
        /// </summary>
        void OperationsRowEditEnding(object sender,
            DataGridRowEditEndingEventArgs e)
        {
            // Показать выбранный элемент (возможно, его перенесло)
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => {
                        if(operations.SelectedItem!=null)
                            operations.ScrollIntoView(operations.SelectedItem);
                })
            );
        }


        /// <summary>
        /// Return commits the whole row and puts focus back in the grid. Marking it handled stops
        /// the grid from also processing the key.
        /// </summary>
        void EditingOperationKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key==Key.Return)
            {
                operations.CommitEdit(DataGridEditingUnit.Row, true);
                operations.UpdateLayout();
                // Фокус почему-то пропадает
                DataGridHelper.Focus(operations);
                e.Handled=true;
            }
        }


        /// <summary>
        /// The action list and its add button work on one operation at a time, so they need a
        /// single selection; deletion accepts several.
        /// </summary>
        void UpdateOperationButtons(object sender,
            SelectionChangedEventArgs e)
        {
            buttonCopyOp.IsEnabled=actions.IsEnabled
                =buttonAddAction.IsEnabled=(operations.SelectedItems.Count==1);
            buttonDeleteOp.IsEnabled=(operations.SelectedItems.Count>0);
        }


        /// <summary>
        /// After adding, the new row is selected and its first column, the name, enters edit mode,
        /// so the user can type the name at once.
        /// </summary>
        void AddOperationItem(OperationItem item)
        {
            item.ActionItems.CollectionChanged+=EnableApplyButton;
            operationItems.Add(item);
            operations.Focus();
            operations.SelectedItem=item;
            operations.CurrentCell=new DataGridCellInfo(item,
                operations.ColumnFromDisplayIndex(0)); // Имя
            operations.BeginEdit();
        }


        // Добавить новую операцию
        void AddOperation(object sender, RoutedEventArgs e)
        {
            // Tries the base name, then the base name with 2, 3 and so on. If the base name and
            // the version with 2 exist, the result uses 3.
            int n=1;
            bool nameIsAvailable;
            string name="Новая операция";
            while(true)
            {
                nameIsAvailable=true;
                foreach(OperationItem op in operationItems)
                    if(op.Name==name)
                    {
                        nameIsAvailable=false;
                        break;
                    }
                if(nameIsAvailable)
                    break;
                n++;
                name="Новая операция "+n;
            }

            // Создание и добавление
            AddOperationItem(new OperationItem(Quid.Create(), name));
        }


        // Создать копию выбранной операции
        void CopyOperation(object sender, RoutedEventArgs e)
        {
            // The copy gets a fresh Id and a suffixed name; its ActionItems are built from each
            // source action.
            OperationItem cur=operations.SelectedItem as OperationItem;
            if(cur!=null)
            {
                OperationItem nItem=
                    new OperationItem(Quid.Create(), cur.Name+" (копия)");
                foreach(ActionItem ai in cur.ActionItems)
                    nItem.ActionItems.Add(
                        new ActionItem(ai.Source, settings.Security, operationItems)
                    );
                AddOperationItem(nItem);
            }
        }


        // Удалить выбранные операции
        void DeleteOperation(object sender, RoutedEventArgs e)
        {
            DataGridHelper.RemoveSelectedItems(operations);
        }


        /// <summary>
        /// Enabled only while the action grid shows an ActionItem collection and has a selection;
        /// editing needs exactly one row.
        /// </summary>
        void UpdateActionButtons(object sender, EventArgs e)
        {
            ObservableCollection<ActionItem> col=
                actions.ItemsSource as ObservableCollection<ActionItem>;
            bool b=(col!=null && actions.SelectedIndex>=0);
            buttonEditAction.IsEnabled=(b && actions.SelectedItems.Count==1);
            buttonDeleteAction.IsEnabled=buttonUpAction.IsEnabled
                =buttonDownAction.IsEnabled=b;
        }


        /// <summary>
        /// Works only with a selected operation. The window gets the currently selected action,
        /// which may be null, and the operation list.
        /// </summary>
        void AddAction(object sender, RoutedEventArgs e)
        {
            // Показать окно
            OperationItem curOperation=operations.SelectedItem as OperationItem;
            if(curOperation==null)
                return;
            ActionWindow w=new ActionWindow(actions.SelectedItem as ActionItem,
                true, settings.Security, operationItems);
            w.Owner=this;
            if(w.ShowDialog()==true)
            {
                // Добавить действие к выбранной операции
                curOperation.ActionItems.Add(w.ActionItem);
                // Показать в таблице
                DataGridHelper.SelectAndFocus(actions, w.ActionItem);
            }
        }


        /// <summary>
        /// The window edits the selected ActionItem in place, so Apply is enabled explicitly.
        /// </summary>
        void EditAction(object sender, RoutedEventArgs e)
        {
            ActionItem ai=actions.SelectedItem as ActionItem;
            if(ai == null)
                return;
            ActionWindow w=new ActionWindow(ai, false,
                settings.Security, operationItems);
            w.Owner=this;
            if(w.ShowDialog()==true)
            {
                actions.ScrollIntoView(ai);
                DataGridHelper.Focus(actions);
                EnableApplyButton(this, e);
            }
        }


        void DeleteAction(object sender, RoutedEventArgs e)
        {
            ObservableCollection<ActionItem> col=
                actions.ItemsSource as ObservableCollection<ActionItem>;
            if(col==null)
                return;
            // Same loop as for cluster sets: removes until no row is selected.
            while(actions.SelectedIndex>=0)
                col.RemoveAt(actions.SelectedIndex);
        }

        void MoveUpAction(object sender, RoutedEventArgs e)
        {
            ObservableCollection<ActionItem> col=
                actions.ItemsSource as ObservableCollection<ActionItem>;
            if(col!=null)
                DataGridHelper.MoveSelectedItemsUp(actions, col);
        }

        void MoveDownAction(object sender, RoutedEventArgs e)
        {
            ObservableCollection<ActionItem> col=
                actions.ItemsSource as ObservableCollection<ActionItem>;
            if(col!=null)
                DataGridHelper.MoveSelectedItemsDown(actions, col);
        }

        /// <summary>
        /// Rebuilds the dictionary from the working list, with each operation's actions in
        /// displayed order.
        /// </summary>
        void ApplyOperations()
        {
            // Сбор настроек
            settings.Operations=new Dictionary<int, Operation>(
                operationItems.Count);
            foreach(OperationItem oi in operationItems)
            {
                OwnAction[] actions=new OwnAction[oi.ActionItems.Count];
                for(int i=0; i<actions.Length; i++)
                    actions[i]=oi.ActionItems[i].Source;

                // Keyed by Id through the indexer, so an Id that appears twice keeps the later
                // operation.
                settings.Operations[oi.Id]=
                    new Operation(oi.Id, oi.Name, actions);
            }
        }

        #endregion


        #region Guides & Graph

        /// <summary>
        /// Shared add logic for the guide and tone lists: the new source is a clone of the selected
        /// one, or a default instance.
        /// </summary>
        void AddNewSource<T>(DataGrid target) where T: SecurityContainer, new()
        {
            T curT=target.SelectedItem as T;

            // Создание нового источника на основе выбранного (если есть)
            if(curT==null)
                curT=new T();
            else
                curT=(T)curT.Clone();

            // Show and Assign Security
            SecListWindow w=new SecListWindow(curT.Security);
            w.Owner=this;
            // The source is added only if the security dialog is confirmed and the grid's
            // ItemsSource accepts T; otherwise it is dropped.
            if(w.ShowDialog()==true)
            {
                curT.Security=w.Security;

                // Add
                IList<T> list=target.ItemsSource as IList<T>;
                if(list!=null)
                {
                    list.Add(curT);
                    DataGridHelper.SelectAndFocus(target, curT);
                }
            }
        }


        /// <summary>
        /// The first displayed column holds the security. Instead of an inline editor it opens the
        /// security picker, committing on OK and cancelling otherwise.
        /// </summary>
        void SecurityGridCellEditor(object sender,
            DataGridPreparingCellForEditEventArgs e)
        {
            DataGrid target=
                sender as DataGrid;
            if(target!=null && e.Column.DisplayIndex==0) // Security
            {
                SecurityContainer cont=target.SelectedItem as SecurityContainer;
                // With no selected container there is nothing to edit, so the edit is cancelled.
                if(cont==null)
                {
                    target.CancelEdit();
                    return;
                }
                SecListWindow w=new SecListWindow(cont.Security);
                w.Owner=this;
                if(w.ShowDialog()==true)
                {
                    cont.Security=w.Security;
                    target.CommitEdit();
                }
                else
                    target.CancelEdit();
            }
        }


        void MoveFocusToNext(object sender, EventArgs e)
        {
            FrameworkElement fe=sender as FrameworkElement;
            if(fe!=null)
                fe.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }


        /// <summary>
        /// Only committed cell edits enable Apply; cancelled ones leave it as is.
        /// </summary>
        void GridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if(e.EditAction==DataGridEditAction.Commit)
                EnableApplyButton(sender, e);
        }

        #endregion


        #region Graph

        /// <summary>
        /// The three deal-volume boxes are kept ordered Volume1 &lt;= Volume2 &lt;= Volume3 by
        /// their handlers, which are attached after loading.
        /// </summary>
        void InitGraph()
        {
            dealVolume1.Value=settings.TickerTape.Volume1;
            dealVolume1.ValueChanged+=dealVolume1_ValueChanged;
            dealVolume2.Value=settings.TickerTape.Volume2;
            dealVolume2.ValueChanged+=dealVolume2_ValueChanged;
            dealVolume3.Value=settings.TickerTape.Volume3;
            dealVolume3.ValueChanged+=dealVolume3_ValueChanged;
            dealVolume3Div.Value=settings.TickerTape.Volume3Div;
            dealsAggr.IsChecked=settings.TickerTape.Aggregation;
            dealsGraph.IsChecked=settings.TickerTape.ShowGraph;
            dealsTickInterval.Value=settings.TickerTape.TickInterval;

            spreadXScale.Value=settings.SpreadTickWidth;
            // Called once by hand so the enabled state matches the loaded value before the handler
            // is attached; totalsPlace is handled the same way below.
            spreadXScale_ValueChanged(this, EventArgs.Empty);
            spreadXScale.ValueChanged+=spreadXScale_ValueChanged;
            spreadsTickInterval.Value=settings.SpreadTickInterval;
            gVolumeDensity.Value=settings.GVolumeDensity;
            totalsPlace.SelectedValue=settings.TotalVolume.Location;
            totalsPlace_SelectionChanged(this, null);
            totalsPlace.SelectionChanged+=totalsPlace_SelectionChanged;
            totalsFullVolume.Value=settings.TotalVolume.FillVolume;
        }

        void dealVolume1_ValueChanged(object sender, EventArgs e)
        {
            if(dealVolume2.Value<dealVolume1.Value)
                dealVolume2.Value=dealVolume1.Value;
        }


        /// <summary>
        /// The middle volume pushes both neighbours. With 10, 20, 30, setting it to 40 raises the
        /// third to 40, and setting it to 5 lowers the first to 5.
        /// </summary>
        void dealVolume2_ValueChanged(object sender, EventArgs e)
        {
            if(dealVolume1.Value>dealVolume2.Value)
                dealVolume1.Value=dealVolume2.Value;

            if(dealVolume3.Value<dealVolume2.Value)
                dealVolume3.Value=dealVolume2.Value;
        }


        void dealVolume3_ValueChanged(object sender, EventArgs e)
        {
            if(dealVolume2.Value>dealVolume3.Value)
                dealVolume2.Value=dealVolume3.Value;
        }


        /// <summary>
        /// A tick width of 0 disables the spread tick interval box.
        /// </summary>
        void spreadXScale_ValueChanged(object sender, EventArgs e)
        {
            spreadsTickInterval.IsEnabled=(spreadXScale.Value!=0.0);
        }


        /// <summary>
        /// The fill volume box is enabled only when a location other than None is selected.
        /// </summary>
        void totalsPlace_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            totalsFullVolume.IsEnabled=(totalsPlace.SelectedValue
                is ViewItemLocation) && ((ViewItemLocation)
                totalsPlace.SelectedValue!=ViewItemLocation.None);
        }


        /// <summary>
        /// Volume3Div, SpreadTickWidth and GVolumeDensity keep their fractional values; the other
        /// box values are truncated to int.
        /// </summary>
        void ApplyGraph()
        {
            settings.TickerTape.Volume1=(int)dealVolume1.Value;
            settings.TickerTape.Volume2=(int)dealVolume2.Value;
            settings.TickerTape.Volume3=(int)dealVolume3.Value;
            settings.TickerTape.Volume3Div=dealVolume3Div.Value;
            settings.TickerTape.Aggregation=(dealsAggr.IsChecked==true);
            settings.TickerTape.ShowGraph=(dealsGraph.IsChecked==true);
            settings.TickerTape.TickInterval=(int)dealsTickInterval.Value;
            settings.SpreadTickWidth=spreadXScale.Value;
            settings.SpreadTickInterval=(int)spreadsTickInterval.Value;
            settings.GVolumeDensity=gVolumeDensity.Value;

            // The location is written only when an enum value is selected.
            if(totalsPlace.SelectedValue is ViewItemLocation)
                settings.TotalVolume.Location=
                    (ViewItemLocation)totalsPlace.SelectedValue;
            settings.TotalVolume.FillVolume=(int)totalsFullVolume.Value;
        }

        #endregion


        #region Guide

        /// <summary>
        /// Guide sources are cloned into the working list, so edits reach the stored settings only
        /// through ApplyGuide.
        /// </summary>
        void InitGuide()
        {
            // Лента с инструментами
            guideSources=new ObservableCollection<Workspace.GuideGraph.GuideSource>();
            foreach(Workspace.GuideGraph.GuideSource gs in settings.GuideGraph.Sources)
                guideSources.Add((Workspace.GuideGraph.GuideSource)gs.Clone());
            guideSources.CollectionChanged+=EnableApplyButton;
            guideList.SelectionChanged+=guideList_SelectionChanged;
            guideList.ItemsSource=guideSources;

            // Параметры графика
            guideXScale.Value=settings.GuideGraph.TickWidth;
            guideYScale.Value=settings.GuideGraph.TickHeight;
            guideTickInterval.Value=settings.GuideGraph.MinTickInterval;
        }


        void guideList_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            buttonDeleteGuideSrc.IsEnabled=(guideList.SelectedIndex>=0);
        }


        void buttonAddGuideSrc_Click(object sender, RoutedEventArgs e)
        {
            AddNewSource<Workspace.GuideGraph.GuideSource>(guideList);
        }


        void buttonDeleteGuideSrc_Click(object sender, RoutedEventArgs e)
        {
            DataGridHelper.RemoveSelectedItems(guideList);
        }


        /// <summary>
        /// Stores clones of the listed sources, not the working objects themselves.
        /// </summary>
        void ApplyGuide()
        {
            // Лента с инструментами
            settings.GuideGraph.Sources=
                new Workspace.GuideGraph.GuideSource[guideSources.Count];
            for(int i=0; i<guideSources.Count; i++)
                settings.GuideGraph.Sources[i]=
                    (Workspace.GuideGraph.GuideSource)guideSources[i].Clone();

            // Параметры графика
            settings.GuideGraph.TickWidth=guideXScale.Value;
            settings.GuideGraph.TickHeight=guideYScale.Value;
            settings.GuideGraph.MinTickInterval=(int)guideTickInterval.Value;
        }

        #endregion


        #region Tone

        /// <summary>
        /// Same pattern as the guide list: cloned sources, Apply enabled on list changes, and the
        /// delete and move buttons tied to the selection.
        /// </summary>
        void InitTone()
        {
            toneSources=new ObservableCollection<Workspace.MarketTone.ToneSource>();
            foreach(Workspace.MarketTone.ToneSource ts in settings.MarketTone.Sources)
                toneSources.Add((Workspace.MarketTone.ToneSource)ts.Clone());
            toneSources.CollectionChanged+=EnableApplyButton;
            toneList.SelectionChanged+=toneList_SelectionChanged;
            toneList.ItemsSource=toneSources;
            toneMeterLocation.SelectedValue=settings.MarketTone.Location;
            toneMeterHeight.Value=settings.MarketTone.MeterHeight;
        }


        void toneList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            buttonDeleteToneSrc.IsEnabled=buttonUpToneSrc.IsEnabled
                =buttonDownToneSrc.IsEnabled=(toneList.SelectedIndex>=0);
        }


        void buttonAddToneSrc_Click(object sender, RoutedEventArgs e)
        {
            AddNewSource<Workspace.MarketTone.ToneSource>(toneList);
        }


        /// <summary>
        /// Removes selected sources one at a time until no row is selected.
        /// </summary>
        void buttonDeleteToneSrc_Click(object sender, RoutedEventArgs e)
        {
            while(toneList.SelectedIndex>=0)
                toneSources.RemoveAt(toneList.SelectedIndex);
        }


        void buttonUpToneSrc_Click(object sender, RoutedEventArgs e)
        {
            DataGridHelper.MoveSelectedItemsUp(toneList, toneSources);
        }


        void buttonDownToneSrc_Click(object sender, RoutedEventArgs e)
        {
            DataGridHelper.MoveSelectedItemsDown(toneList, toneSources);
        }


        void ApplyTone()
        {
            settings.MarketTone.Sources=
                new Workspace.MarketTone.ToneSource[toneSources.Count];
            for(int i=0; i<toneSources.Count; i++)
                settings.MarketTone.Sources[i]=
                    (Workspace.MarketTone.ToneSource)toneSources[i].Clone();
            if(toneMeterLocation.SelectedValue is ViewItemLocation)
                settings.MarketTone.Location=(ViewItemLocation)
                    toneMeterLocation.SelectedValue;
            settings.MarketTone.MeterHeight=toneMeterHeight.Value;
        }

        #endregion


        #region Trade

        /// <summary>
        /// Stop and take offsets are stored in ticks and shown as prices. TuneAutoStopControls runs
        /// once with null arguments to set the enabled states, then is attached.
        /// </summary>
        void InitTrade()
        {
            stopOffset.Value=settings.Security.GetPrice(
                settings.AutoOrders.StopOffset);
            stopSlippage.Value=settings.Security.GetPrice(
                settings.AutoOrders.StopSlippage);
            stopTypeLocal.IsChecked=(settings.AutoOrders.StopType
                ==StopType.Local);
            stopTypeExternal.IsChecked=(settings.AutoOrders.StopType
                ==StopType.External);
            stopTrailStart.Value=settings.Security.GetPrice(
                settings.AutoOrders.StopTrailStart);
            stopTrailOffset.Value=settings.Security.GetPrice(
                settings.AutoOrders.StopTrailOffset);
            takeOffset.Value=settings.Security.GetPrice(
                settings.AutoOrders.TakeOffset);
            autoOrdersPlace.SelectedValue=settings.AutoOrders.InitialPlace;
            autoOrderDelay.Value=settings.AutoOrders.Delay;
            TuneAutoStopControls(this, null);
            stopOffset.ValueChanged+=TuneAutoStopControls;
            stopTypeLocal.Checked+=TuneAutoStopControls;
            stopTypeExternal.Checked+=TuneAutoStopControls;
            stopTrailStart.ValueChanged+=TuneAutoStopControls;
            takeOffset.ValueChanged+=TuneAutoStopControls;
            reducePosPrice.IsChecked=settings.ReducePosPrice;

            // Операция по закрытию позиции
            opOnClose.ItemsSource=opChoiceItems;
            // 0 means no operation, leaving the picker empty; otherwise the operation is selected
            // by matching a Quid built from the stored id.
            if(settings.OpOnClose!=0)
                opOnClose.SelectedValue=new Quid(settings.OpOnClose);

            // Сведения о сделках
            singleTradeTimeout.Value=settings.TradeLog.SingleTradeTimeout;
        }


        /// <summary>Автонастройка элементов управления параметров
        /// автоматической установки стоп-приказов</summary>
        void TuneAutoStopControls(object sender, EventArgs e)
        {
            // Slippage and stop type apply only when the stop offset is not 0. The trailing start
            // needs local stops, and the trailing offset needs a positive trailing start.
            stopSlippage.IsEnabled=stopTypeLocal.IsEnabled
                =(stopOffset.Value!=0);
            stopTrailStart.IsEnabled=(stopSlippage.IsEnabled
                && stopTypeLocal.IsChecked==true);

            stopTrailOffset.IsEnabled=(stopTrailStart.IsEnabled
                && stopTrailStart.Value>0);

            // The auto-order panel is active when either a stop or a take offset is set.
            autoOrders.IsEnabled=(stopOffset.Value!=0 ||
                takeOffset.Value!=0);
            // The trailing start must exceed the stop offset by at least one step. With an offset
            // of 0.05, a step of 0.01 and precision 2, the minimum is 0.06.
            double trailStartMin=
                Math.Round(stopOffset.Value+settings.Security.Step, settings.Security.Precision);
            if(stopTrailStart.Value!=0 && stopTrailStart.Value<trailStartMin)
            {
                ValueChangedEventArgs ve=e as ValueChangedEventArgs;
                // A rise, or a change from another control, jumps up to the minimum; stepping the
                // trailing start down below it turns trailing off. From 0.06 down to 0.05 gives 0,
                // from 0 up to 0.01 gives 0.06. The handler then runs again on the new value,
                // which is already valid, so it stops.
                if(sender!=stopTrailStart || ve.NewValue>ve.OldValue)
                    stopTrailStart.Value=trailStartMin;
                else
                    stopTrailStart.Value=0;
            }
        }


        /// <summary>
        /// Converts the price boxes back to ticks for the current security.
        /// </summary>
        void ApplyTrade()
        {
            // Стоп-приказы
            settings.AutoOrders.StopOffset=
                settings.Security.GetTicks(stopOffset.Value);
            settings.AutoOrders.StopSlippage=
                settings.Security.GetTicks(stopSlippage.Value);
            // External applies only when its radio button is checked; any other state stores
            // Local.
            settings.AutoOrders.StopType=
                stopTypeExternal.IsChecked==true ? StopType.External :
                StopType.Local;
            settings.AutoOrders.StopTrailStart=
                settings.Security.GetTicks(stopTrailStart.Value);
            settings.AutoOrders.StopTrailOffset=
                settings.Security.GetTicks(stopTrailOffset.Value);

            // Тейк-приказы
            settings.AutoOrders.TakeOffset=
                settings.Security.GetTicks(takeOffset.Value);

            if(autoOrdersPlace.SelectedValue is InitialPlace)
                settings.AutoOrders.InitialPlace=(InitialPlace)
                    autoOrdersPlace.SelectedValue;

            settings.AutoOrders.Delay=(int)autoOrderDelay.Value;
            settings.ReducePosPrice=(reducePosPrice.IsChecked==true);

            // Операция по нажатию на кнопку "Закрыть позицию"
            OperationItem o=opOnClose.SelectedItem as OperationItem;
            // With no operation, including after the blank entry clears the selection, 0 is
            // stored.
            settings.OpOnClose= o != null ? o.Id : 0;

            // Сведения о сделках
            settings.TradeLog.SingleTradeTimeout=(int)singleTradeTimeout.Value;
        }

        #endregion


        #region OtherSettings

        /// <summary>
        /// Delivery and execution each have a min/max pair kept ordered by their handlers.
        /// </summary>
        void InitOther()
        {
            emuDeliveryMin.Value=settings.Emulator.DeliveryMin;
            emuDeliveryMin.ValueChanged+=emuDeliveryMin_ValueChanged;
            emuDeliveryMax.Value=settings.Emulator.DeliveryMax;
            emuDeliveryMax.ValueChanged+=emuDeliveryMax_ValueChanged;
            emuExecutionMin.Value=settings.Emulator.ExecutionMin;
            emuExecutionMin.ValueChanged+=emuExecutionMin_ValueChanged;
            emuExecutionMax.Value=settings.Emulator.ExecutionMax;
            emuExecutionMax.ValueChanged+=emuExecutionMax_ValueChanged;
            emuPosLimit.Value=settings.Emulator.PosLimit;
            // The box shows a failure percentage as 100/Reliability; a Reliability of 50 shows as
            // 2.
            emuFailPrb.Value=(100.0/settings.Emulator.Reliability);
            userTitle.Text=settings.UserTitle;
        }


        /// <summary>
        /// Same ordering rule for delivery as in the other min/max pairs; execution follows the
        /// same pattern below.
        /// </summary>
        void emuDeliveryMin_ValueChanged(object sender, EventArgs e)
        {
            if(emuDeliveryMax.Value<emuDeliveryMin.Value)
                emuDeliveryMax.Value=emuDeliveryMin.Value;
        }


        void emuDeliveryMax_ValueChanged(object sender, EventArgs e)
        {
            if(emuDeliveryMin.Value>emuDeliveryMax.Value)
                emuDeliveryMin.Value=emuDeliveryMax.Value;
        }


        void emuExecutionMin_ValueChanged(object sender, EventArgs e)
        {
            if(emuExecutionMax.Value<emuExecutionMin.Value)
                emuExecutionMax.Value=emuExecutionMin.Value;
        }


        void emuExecutionMax_ValueChanged(object sender, EventArgs e)
        {
            if(emuExecutionMin.Value>emuExecutionMax.Value)
                emuExecutionMin.Value=emuExecutionMax.Value;
        }


        void ApplyOther()
        {
            settings.Emulator.DeliveryMin=(int)emuDeliveryMin.Value;
            settings.Emulator.DeliveryMax=(int)emuDeliveryMax.Value;
            settings.Emulator.ExecutionMin=(int)emuExecutionMin.Value;
            settings.Emulator.ExecutionMax=(int)emuExecutionMax.Value;
            settings.Emulator.PosLimit=(int)emuPosLimit.Value;
            // The inverse of the load step, rounded to an int: 3% gives 100/3, about 33.3, stored
            // as 33, which reloads as about 3.03%. Past int's range, as for 0% (which the box holds
            // as its least value, 1e-8), it is int.MaxValue, with which the emulator never fails.
            settings.Emulator.Reliability=(int)Math.Min(Math.Round(100.0/emuFailPrb.Value), int.MaxValue);
            settings.UserTitle=userTitle.Text;
        }

        #endregion


        #region Bindings

        ObservableCollection<KeyBindingItem> kbItems;
        ObservableCollection<MouseBindingItem> mbItems;

        /// <summary>
        /// Must run after InitOperations and InitClusters, since the items and handlers use
        /// operationItems and csItems.
        /// </summary>
        void InitBindings()
        {
            // key bindings
            kbItems=new ObservableCollection<KeyBindingItem>();

            // Down and up bindings share one list, each item tagged with its key event;
            // ApplyBindings splits them again.
            foreach(KeyBinding k in settings.KeyDownBindings)
                kbItems.Add(new KeyBindingItem(
                    operationItems, csItems, KeyEvent.Down, k
                ));
            foreach(KeyBinding k in settings.KeyUpBindings)
                kbItems.Add(new KeyBindingItem(
                    operationItems, csItems, KeyEvent.Up, k
                ));

            kbItems.CollectionChanged+=EnableApplyButton;

            // Sorted by key text, then by event, in the view only.
            keyBindings.Items.SortDescriptions.
                Add(new SortDescription("KeyText", ListSortDirection.Ascending));
            keyBindings.Items.SortDescriptions.
                Add(new SortDescription("KeyEvent", ListSortDirection.Ascending));
            keyBindings.ItemsSource=kbItems;
            keyBindings.SelectionChanged+=keyBindings_SelectionChanged;

            // These handlers keep key bindings consistent when an operation or cluster set is
            // removed.
            operationItems.CollectionChanged+=OpItemsCollectionChangedB;
            csItems.CollectionChanged+=CsItemsCollectionChangedB;

            // mouse bindings
            mbItems=new ObservableCollection<MouseBindingItem>();
            // One row per mouse button index, from 0 up to MouseButtonsCount minus 1.
            for(MouseButton b=0; (int)b<MouseBinding.MouseButtonsCount; b++)
                mbItems.Add(new MouseBindingItem(b));

            foreach(MouseBinding m in settings.MouseBindings)
            {
                int i=(int)m.Button;
                // Bindings for button indexes beyond the rows are skipped.
                if(i>=mbItems.Count)
                    continue;
                // The stored operation id is matched to a working OperationItem. An unknown id, or
                // a quote type other than the three handled, leaves the cell empty.
                foreach(OperationItem oi in operationItems)
                    if(oi.Id==m.Id)
                        switch(m.Quote)
                        {
                        case QuoteType.Ask:
                            mbItems[i].OnAsk=oi;
                            break;
                        case QuoteType.Spread:
                            mbItems[i].OnSpread=oi;
                            break;
                        case QuoteType.Bid:
                            mbItems[i].OnBid=oi;
                            break;
                        }
            }

            // The cell pickers take their choices, with the blank first entry, from the grid's
            // DataContext.
            mouseBindings.DataContext=opChoiceItems;
            mouseBindings.ItemsSource=mbItems;
        }


        /// <summary>
        /// For each removed operation, drops key bindings whose action is Operation and whose
        /// Source id matches.
        /// </summary>
        void OpItemsCollectionChangedB(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            if(e.Action!=NotifyCollectionChangedAction.Remove)
                    return;
            foreach(OperationItem o in e.OldItems)
            {
                int i=0;
                // The index advances only when nothing was removed, so the element shifted into
                // place is not skipped.
                while(i<kbItems.Count)
                {
                    KeyBindingItem k=kbItems[i];
                    if(k.Action==KeyAction.Operation && k.Source.Id==o.Id)
                        kbItems.RemoveAt(i);
                    else
                        i++;
                }
            }
        }


        /// <summary>
        /// Same removal for cluster-set key actions (back, forward, clear) that refer to a removed
        /// set.
        /// </summary>
        void CsItemsCollectionChangedB(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            if(e.Action!=NotifyCollectionChangedAction.Remove)
                return;
            foreach(Clusters.ClusterSetItem o in e.OldItems)
            {
                int i=0;
                while(i<kbItems.Count)
                {
                    KeyBindingItem k=kbItems[i];
                    if((k.Action==KeyAction.ClustersBkwd ||
                        k.Action==KeyAction.ClustersFwd ||
                        k.Action==KeyAction.ClustersClear) &&
                        k.Source.Id==o.Id)
                        kbItems.RemoveAt(i);
                    else
                        i++;
                }
            }
        }


        void keyBindings_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            buttonEditKeyBinding.IsEnabled=(keyBindings.SelectedItems.Count==1);
            buttonDeleteKeyBinding.IsEnabled=(keyBindings.SelectedItems.Count>0);
        }


        /// <summary>
        /// Keeps one binding per key and key event: removes every other item with the same Key and
        /// KeyEvent and keeps masterItem, compared by reference.
        /// </summary>
        void RemoveEqualBindings(KeyBindingItem masterItem)
        {
            int i=0;
            while(i<kbItems.Count)
            {
                KeyBindingItem b=kbItems[i];
                if(b.Key==masterItem.Key && b.KeyEvent==masterItem.KeyEvent &&
                    !object.ReferenceEquals(b, masterItem))
                    kbItems.RemoveAt(i);
                else
                    i++;
            }
        }


        /// <summary>
        /// The new item starts as a key-down binding with an empty KeyBinding. Duplicates are
        /// removed before it is added, so the new binding wins.
        /// </summary>
        void buttonAddKeyBinding_Click(object sender, RoutedEventArgs e)
        {
            KeyBindingItem newItem=new KeyBindingItem(
                operationItems, csItems, KeyEvent.Down, new KeyBinding());
            KbWindow w=new KbWindow(newItem);
            w.Owner=this;
            if(w.ShowDialog()==true)
            {
                RemoveEqualBindings(newItem);
                kbItems.Add(newItem);
                DataGridHelper.SelectAndFocus(keyBindings, newItem);
            }
        }


        /// <summary>
        /// Finds the selected item by reference to get its index. The dialog edits a clone, so
        /// cancelling leaves the original untouched.
        /// </summary>
        void buttonEditKeyBinding_Click(object sender, RoutedEventArgs e)
        {
            for(int i=0; i<kbItems.Count; i++)
            {
                KeyBindingItem masterItem=kbItems[i];
                if(object.ReferenceEquals(masterItem, keyBindings.SelectedItem))
                {
                    KeyBindingItem newItem=masterItem.Clone();
                    KbWindow w=new KbWindow(newItem);
                    w.Owner=this;
                    if(w.ShowDialog()!=true)
                        break;

                    // The clone replaces the original at the same index, and then other bindings
                    // on the same key and event are removed.
                    kbItems[i]=newItem;
                    RemoveEqualBindings(newItem);
                    DataGridHelper.SelectAndFocus(keyBindings, newItem);
                    break;
                }
            }
        }


        void buttonDeleteKeyBinding_Click(object sender, RoutedEventArgs e)
        {
            DataGridHelper.RemoveSelectedItems(keyBindings);
        }


        /// <summary>
        /// The cell picker opens its drop-down as soon as it loads, and closing it commits the row,
        /// so one pick completes the edit.
        /// </summary>
        void MouseBindingsComboBoxLoaded(object sender, RoutedEventArgs e)
        {
            ComboBox cb;
            cb=sender as ComboBox;
            if(cb==null)
                return;
            cb.IsDropDownOpen=true;
            cb.DropDownClosed+=delegate {
                mouseBindings.CommitEdit(DataGridEditingUnit.Row, true);
            };
        }

        /// <summary>
        /// Index 0 is the blank placeholder, so choosing it clears the selection.
        /// </summary>
        void ResetComboBoxSelection(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb=sender as ComboBox;
            if(cb!=null && cb.SelectedIndex==0)
                cb.SelectedItem=null;
        }


        /// <summary>
        /// Key bindings are split back into down and up arrays by their KeyEvent.
        /// </summary>
        void ApplyBindings()
        {
            // Key
            List<KeyBinding> downs=new List<KeyBinding>(kbItems.Count);
            List<KeyBinding> ups=new List<KeyBinding>(kbItems.Count);
            foreach(KeyBindingItem kb in kbItems)
                switch(kb.KeyEvent)
                {
                case KeyEvent.Down:
                    downs.Add(kb.Source);
                    break;
                case KeyEvent.Up:
                    ups.Add(kb.Source);
                    break;
                }
            settings.KeyDownBindings=downs.ToArray();
            settings.KeyUpBindings=ups.ToArray();

            // Mouse
            List<MouseBinding> mb=new List<MouseBinding>(mbItems.Count);
            // Each button yields up to three bindings, one per quote side. Empty cells, or
            // operations with Id 0, produce none.
            foreach(MouseBindingItem i in mbItems)
            {
                if(i.OnAsk!=null && i.OnAsk.Id!=0)
                    mb.Add(new MouseBinding(i.Button, QuoteType.Ask, i.OnAsk.Id));
                if(i.OnSpread!=null && i.OnSpread.Id!=0)
                    mb.Add(new MouseBinding(i.Button, QuoteType.Spread, i.OnSpread.Id));
                if(i.OnBid!=null && i.OnBid.Id!=0)
                    mb.Add(new MouseBinding(i.Button, QuoteType.Bid, i.OnBid.Id));
            }
            settings.MouseBindings=mb.ToArray();
        }

        #endregion


        #region Evil Pack

        /// <summary>
        /// Order matters here. OnSecurityUpdated runs first and sets the price-box steps for the
        /// Init methods; there operationItems is still null, which it checks for.
        /// </summary>
        public ConfigWindow(WindowContext wc)
        {
            this.wc=wc;
            settings=wc.Settings.Clone();
            InitializeComponent();

            // Win title
            this.Title="Настройки TaldaNix";

            // Init & clear
            OnSecurityUpdated();
            // InitClusters and InitOperations must precede InitBindings, and InitOperations must
            // precede InitTrade, which uses opChoiceItems.
            InitGeneric();
            InitGraph();
            InitGuide();
            InitTone();
            InitClusters();
            InitOperations();
            InitTrade();
            InitBindings();
            InitOther();
            // Wired after all values are loaded. canEnableApplyButton is turned on last so nothing
            // in construction enables Apply.
            ProcessChildren(this);
            canEnableApplyButton=true;
            topPanel.Loaded+=delegate(object sender, RoutedEventArgs e) {
                topPanel.Height=400;
            };
        }


        protected override void OnClosed(EventArgs e)
        {
            // The account picker is disposed when the window closes.
            account.Dispose();
            base.OnClosed(e);
        }


        /// <summary>
        /// Recursively connects EnableApplyButton to the editable children.
        /// </summary>
        /// <param name="element">Element whose logical children are processed</param>
        bool ProcessChildren(FrameworkElement element)
        {
            // Returns true when the subtree holds an editable control. A ComboBox whose own
            // children are editable gets those wired instead of its SelectionChanged.
            bool res=false;
            if(element!=null)
                foreach(object subchild in LogicalTreeHelper.GetChildren(element))
                {
                    if(subchild is TextBox)
                    {
                        ((TextBox)subchild).TextChanged+=EnableApplyButton;
                        res=true;
                    } else if(subchild is ToggleButton) {
                        ((ToggleButton)subchild).Checked+=EnableApplyButton;
                        ((ToggleButton)subchild).Unchecked+=EnableApplyButton;
                        res=true;
                    } else if(subchild is ComboBox) {
                        ComboBox c=(ComboBox)subchild;
                        if(!ProcessChildren(subchild as FrameworkElement))
                            c.SelectionChanged+=EnableApplyButton;
                        res=true;
                    } else
                        // FrameworkElement could contain children, but in the same
                        // time TextBox or CheckBox will return too
                        res|=ProcessChildren(subchild as FrameworkElement);
                }
            return res;
        }


        /// <summary>
        /// Called at construction and whenever the security changes. It refreshes the security text
        /// and account list, redraws the cluster sets, notifies actions, and rescales price boxes.
        /// </summary>
        void OnSecurityUpdated()
        {
            secInfo.Text=settings.Security.ToString("c / t a i, s пт", null);
            account.LoadList(settings.Security, IsLoaded);

            clusterSets.Items.Refresh();
            // Null while the constructor runs this before InitOperations.
            if(operationItems != null)
                foreach(OperationItem item in operationItems)
                    foreach(ActionItem ai in item.ActionItems)
                        ai.SecurityUpdated();

            InitPriceBox(grid1);
            InitPriceBox(grid2);
            InitPriceBox(stopOffset);
            InitPriceBox(stopSlippage);
            InitPriceBox(stopTrailStart);
            InitPriceBox(stopTrailOffset);
            InitPriceBox(takeOffset);
        }


        /// <summary>
        /// Keeps the number of ticks while switching to the new step: 0.5 with an increment of 0.1
        /// is 5 ticks, and a new step of 0.25 gives 1.25.
        /// </summary>
        void InitPriceBox(NumUpDown priceBox)
        {
            double tVal=Math.Round(priceBox.Value/priceBox.Increment);
            priceBox.DecimalPlaces=settings.Security.Precision;
            priceBox.Increment=settings.Security.Step;
            priceBox.Value=tVal * settings.Security.Step;
        }


        /// <summary>
        /// Senders that aren't FrameworkElements, such as collections, always pass; elements count
        /// only once loaded. Both still need canEnableApplyButton.
        /// </summary>
        void EnableApplyButton(object sender, EventArgs e)
        {
            FrameworkElement fe=sender as FrameworkElement;
            if(fe==null || fe.IsLoaded)
                if(canEnableApplyButton)
                    buttonApply.IsEnabled=true;
        }


        void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // The window is hidden before the settings are applied and then closed.
            Hide();
            buttonApply_Click(sender, e);
            Close();
        }


        void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            // Disabled until the next edit re-enables it.
            buttonApply.IsEnabled=false;

            settings.Clone();

            // Each Apply method writes one group of controls into the working copy.
            ApplyGeneric();
            ApplyGraph();
            ApplyGuide();
            ApplyTone();
            ApplyClusters();
            ApplyOperations();
            ApplyTrade();
            ApplyBindings();
            ApplyOther();

            // The applied settings are a clone, so later edits in this window keep changing only
            // the working copy.
            wc.ApplySettings(settings.Clone(), true);
        }


        /// <summary>Предотвращение выбора пустой строки
        /// в комбобоксах выбора операции</summary>
        void OpChoiceSelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            // Enables Apply only when the selected operation Id really changes, clears a selection
            // of the blank entry, and marks the event handled.
            ComboBox cb=sender as ComboBox;
            if(cb!=null)
            {
                if(cb.IsLoaded && e.AddedItems.Count>0)
                {
                    // При изменении сетки комбобоксов раздаётся
                    // множество ненужых событий, поэтому требуется
                    // проверка на истинность смены выбора
                    OperationItem remOp = e.RemovedItems.Count>0
                        ? e.RemovedItems[0] as OperationItem : null;
                    OperationItem addOp = e.AddedItems[0] as OperationItem;
                    int remId = remOp != null ? remOp.Id : 0;
                    int addId = addOp != null ? addOp.Id : 0;
                    // The ids are compared rather than the items, and a missing item counts as 0.
                    if(remId != addId)
                        EnableApplyButton(sender, e);
                }
                // Setting SelectedItem to null raises another SelectionChanged with no added
                // items, which the check above ignores.
                if(cb.SelectedIndex==0)
                    cb.SelectedItem=null;
                // Stops this SelectionChanged from bubbling further up the tree.
                e.Handled = true;
            }
        }


        /// <summary>
        /// Выбор вкладки поведения
        /// </summary>
        public void ShowManagement()
        {
            // Giving the tab focus selects it.
            tabManagement.Focus();
        }


        /// <summary>
        /// Выбор вкладки конструктора операций
        /// </summary>
        public void ShowOperations()
        {
            tabOperations.Focus();
        }


        public void ShowTrade()
        {
            tabTrade.Focus();
        }


        /// <summary>
        /// Обновление строки выбора объёма
        /// </summary>
        /// <remarks>Используется во время обработки сочетания клавиш,
        /// используемых для выбора объёма, пока окно открыто.</remarks>
        public void UpdateWorkSize()
        {
            // Copies the live work size into both the working copy and the box without enabling
            // Apply.
            canEnableApplyButton=false;
            workSize.Value=settings.WorkSize=wc.Settings.WorkSize;
            canEnableApplyButton=true;
        }

        #endregion
    }
}
