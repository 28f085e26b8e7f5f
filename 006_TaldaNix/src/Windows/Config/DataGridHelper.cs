/*
 * Helper routines for a DataGrid bound to an editable list: removing the selected items, moving
 * the selected items up or down by one row, and moving keyboard focus to the first cell of the
 * selected row. Focus uses FindVisualChild to reach the row's cell presenter and scrolls into view
 * when a row or cell has not been generated yet, retrying once.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TaldaNix.Windows.Config
{
  static class DataGridHelper
  {
    public static void RemoveSelectedItems(DataGrid dataGrid)
    {
      IList list = dataGrid.ItemsSource as IList;
      if (list != null)
      {
        // The selection is copied first, because removing items from the bound list also takes
        // them out of the selection. Selected items that are not in the list are left alone.
        object[] selected = new object[dataGrid.SelectedItems.Count];
        dataGrid.SelectedItems.CopyTo(selected, 0);
        foreach (object item in selected)
          list.Remove(item);
      }
    }

    /// <summary>
    /// The selected positions are sorted and walked top to bottom. The k-th selected item moves up
    /// one place only if it is below position k, so items already packed at the top stay put. For
    /// example, selected 0, 1, 4 leaves 0 and 1 in place and moves 4 to 3. The topmost selected
    /// item is then scrolled into view.
    /// </summary>
    public static void MoveSelectedItemsUp<T>(DataGrid dataGrid, ObservableCollection<T> collection)
      where T: class
    {
      if (dataGrid.SelectedIndex >= 0)
      {
        int[] indices = new int[dataGrid.SelectedItems.Count];
        int i;
        for (i = 0; i < indices.Length; i++)
          indices[i] = collection.IndexOf(dataGrid.SelectedItems[i] as T);
        Array.Sort(indices);
        object lastObj = collection[indices[0]];
        int index = 0;
        foreach (int ind in indices)
        {
          if (ind > index)
            collection.Move(ind, ind - 1);
          index++;
        }
        dataGrid.ScrollIntoView(lastObj);
      }
    }

    /// <summary>
    /// Mirror of MoveSelectedItemsUp. It walks from the bottom, and an item already packed against
    /// the end stays put; for example, in 5 items, selected 4 and 1 move only 1 to 2.
    /// </summary>
    public static void MoveSelectedItemsDown<T>(DataGrid dataGrid, ObservableCollection<T> collection)
      where T: class
    {
      if (dataGrid.SelectedIndex >= 0)
      {
        int[] indices = new int[dataGrid.SelectedItems.Count];
        int i;
        for (i = 0; i < indices.Length; i++)
          indices[i] = collection.IndexOf(dataGrid.SelectedItems[i] as T);
        Array.Sort(indices);
        object lastObj = collection[indices[indices.Length - 1]];
        int index = collection.Count - 1;
        for (i = indices.Length - 1; i >= 0; i--)
        {
          int ind = indices[i];
          if (ind < index)
            collection.Move(ind, ind + 1);
          index--;
        }
        dataGrid.ScrollIntoView(lastObj);
      }
    }

    /// <summary>
    /// Depth-first, checking each child before descending into it, so the first match in that order
    /// is returned. Returns null when there is none.
    /// </summary>
    public static T FindVisualChild<T>(DependencyObject obj)
      where T: DependencyObject
    {
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(obj, i);
        if (child is T)
          return (T)child;
        else
        {
          T childOfChild = FindVisualChild<T>(child);
          if (childOfChild != null)
            return childOfChild;
        }
      }
      return null;
    }

    /// <summary>
    /// Each stage retries once after making the grid generate the container, and gives up silently
    /// if it is still missing. Focus goes to the cell in column 0.
    /// </summary>
    public static void Focus(DataGrid dataGrid)
    {
      dataGrid.Focus();
      if (dataGrid.SelectedIndex == -1)
        return;

      DataGridRow row = dataGrid.ItemContainerGenerator.ContainerFromIndex(dataGrid.SelectedIndex)
        as DataGridRow;
      if (row == null)
      {
        dataGrid.ScrollIntoView(dataGrid.SelectedItem);
        row = dataGrid.ItemContainerGenerator.ContainerFromIndex(dataGrid.SelectedIndex)
          as DataGridRow;
        if (row == null)
          return;
      }

      var presenter = FindVisualChild<DataGridCellsPresenter>(row);
      if (presenter == null)
      {
        row.ApplyTemplate();
        presenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (presenter == null)
          return;
      }

      var cell = presenter.ItemContainerGenerator.ContainerFromIndex(0) as DataGridCell;
      if (cell == null)
      {
        dataGrid.ScrollIntoView(row, dataGrid.Columns[0]);
        cell = presenter.ItemContainerGenerator.ContainerFromIndex(0) as DataGridCell;
        if (cell == null)
          return;
      }
      cell.Focus();
    }

    /// <summary>
    /// Layout is updated after the selection changes so that scrolling and container lookup in
    /// Focus work on the current rows.
    /// </summary>
    public static void SelectAndFocus(DataGrid dataGrid, object item)
    {
      dataGrid.SelectedItem = item;
      dataGrid.UpdateLayout();
      dataGrid.ScrollIntoView(item);
      Focus(dataGrid);
    }
  }
}
