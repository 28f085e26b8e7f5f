/*
 * Shows the trading accounts available for one security's connector in a combo box and keeps the
 * chosen account across reloads. LoadList(Security, bool) binds the connector named by the
 * security, and the manager and connection events rebind it or trigger a reload. Each reload
 * cancels the previous ListRequest, shows a placeholder and, when connected, asks the connector
 * for the list. The request posts ShowAccounts back to the dispatcher that created it. The
 * listIsValid flag stops placeholder selections from overwriting the remembered account.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using TaldaNix.Connector.Manager;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using TaldaNix.Licensing;

namespace TaldaNix.Windows
{
	// Класс для выбора торгового счёта в комбобоксе

	sealed class AccListBox : ComboBox
	{
		#region Свойства класса

		Account account;

		ListRequest currentRequest;
		bool listIsValid;
		Security security = Security.Empty;
		ConnectorContainer cc = ConnectorContainer.Null;

		public Account SelectedAccount
		{
			get
			{
				// Returns the remembered account field, not the item's Value, and only while some
				// item is selected.
				return SelectedItem == null ? default(Account) : account;
			}
			set
			{
				account = value;
				// While a load is pending, the value is only stored; ShowAccounts selects it later
				// by matching it with Object.Equals.
				if(listIsValid)
					SelectedValue = value;
			}
		}

		#endregion

		#region Конструктор / деструктор

		public AccListBox()
		{
			// SelectedValue is matched against AccountItem.Value, so assigning an Account selects
			// its item.
			SelectedValuePath = "Value";
			// Items are sorted by their displayed text, which for accounts is ToFullString().
			Items.SortDescriptions.Add(
				new System.ComponentModel.SortDescription("Content",
					System.ComponentModel.ListSortDirection.Ascending)
				);
			ConnectorManager.ConnectorAdded += ConnectorAdded;
			ConnectorManager.ConnectorRemoved += ConnectorRemoved;
		}

		public void Dispose()
		{
			if(currentRequest != null)
				currentRequest.Cancel();
			ConnectorManager.ConnectorAdded -= ConnectorAdded;
			ConnectorManager.ConnectorRemoved -= ConnectorRemoved;
			cc.Status.Connected -= ConnectorConnected;
		}

		#endregion

		#region ConnectorManager event handlers

		void ConnectorAdded(ConnectorContainer cc)
		{
			// A new connector is adopted only if none is bound and its name equals the current
			// security's CName.
			if(this.cc == ConnectorContainer.Null && cc.Name == security.CName)
			{
				this.cc = cc;
				cc.Status.Connected += ConnectorConnected;
				LoadList(false);
			}
		}

		void ConnectorRemoved(ConnectorContainer cc)
		{
			if(this.cc == cc)
			{
				cc.Status.Connected -= ConnectorConnected;
				this.cc = ConnectorContainer.Null;
				LoadList(false);
			}
		}

		#endregion

		#region ConnectorContainer event handlers

		void ConnectorConnected(string text)
		{
			LoadList(false);
		}

		#endregion

		#region Вспомогательные методы

		void LoadList(bool autoSelect)
		{
			// 1. Помечаем список как невалидный
			// 2. Выключаем себя до окончания загрузки
			// 3. Очищаем предыдущий запрос, если есть
			listIsValid = false;
			IsEnabled = false;
			if(currentRequest != null)
			{
				currentRequest.Cancel();
				currentRequest = null;
			}
			if(cc == ConnectorContainer.Null)
				ItemsSource = new AccountItem[] { new AccountItem("подключение не найдено") };
			else if(!cc.Status.IsConnected)
				ItemsSource = new AccountItem[] { new AccountItem("ожидание соединения...") };
			else
			{
				ItemsSource = new AccountItem[] { new AccountItem("загрузка списка...") };
				currentRequest = new ListRequest(security, ShowAccounts, autoSelect);
				cc.RequestFixedData(currentRequest);
			}
			SelectedIndex = 0;
		}

		// Загрузка списка по инструменту
		public void LoadList(Security security, bool autoSelect)
		{
			// Определяем, изменилось ли подключение
			this.security = security;
			ConnectorContainer newCC = ConnectorManager.GetConnector(security.CName);
			if(newCC == null)
				newCC = ConnectorContainer.Null;
			if(cc != newCC)
			{
				cc.Status.Connected -= ConnectorConnected;
				cc = newCC;
				cc.Status.Connected += ConnectorConnected;
			}

			LoadList(autoSelect);
		}

		// Запускается по окончании загрузки списка
		void ShowAccounts(ListRequest request)
		{
			// Responses from cancelled or replaced requests are dropped, so only the latest load
			// fills the list.
			if(request == currentRequest)
			{
				currentRequest = null;
				if(request.Error != null)
				{
					ItemsSource = new AccountItem[] { new AccountItem("ошибка загрузки списка") };
					SelectedIndex = 0;
					return;
				}
				LicenseKey license = License.GetKey();
				var allowedAccs = license == null ? null : license.Accounts;
				AccountItem[] ai = new AccountItem[request.Result.Count];
				AccountItem ait = null;
				for(int i = 0; i < ai.Length; i++)
				{
					Account acc = request.Result[i];
					// With no license key or no account list in it, every account is enabled;
					// otherwise only accounts whose ToString() is listed.
					AccountItem item = new AccountItem(acc, allowedAccs == null || allowedAccs.Contains(acc.ToString()));
					ai[i] = item;
					if(Object.Equals(account, acc))
						ait = item;
				}
				// Auto-selection applies only when no remembered account matched and exactly one
				// account came back.
				if(ait == null && request.AutoSelect && request.Result.Count == 1)
				{
					// Set before assigning SelectedItem so OnSelectionChanged copies the
					// auto-selected account into the field.
					listIsValid = true; // Именно здесь список становится валидным
					ait = ai[0];
				}
				ItemsSource = ai;
				SelectedItem = ait;
				IsEnabled = true;
				listIsValid = true;
			}
		}

		#endregion

		#region Обработка смены выбранного счёта

		// Запрещаем менять выделение, если список невалиден
		protected override void OnSelectionChanged(
			SelectionChangedEventArgs e)
		{
			if(listIsValid)
			{
				AccountItem item = SelectedItem as AccountItem;
				if(item != null)
					account = item.Value;
			}
			else
				e.Handled = true;
			base.OnSelectionChanged(e);
		}

		#endregion

		#region Служебные классы

		sealed class ListRequest : AccountsRequest
		{
			readonly Dispatcher dispatcher;
			readonly Action<ListRequest> onFinished;

			public readonly bool AutoSelect;

			public string Error { get; private set; }

			public List<Account> Result { get; private set; }

			public ListRequest(Security security, Action<ListRequest> onFinished, bool autoSelect)
				: base(security)
			{
				this.onFinished = onFinished;
				AutoSelect = autoSelect;
				// Captured when the request is created so Complete can run the callback on that
				// dispatcher's thread.
				dispatcher = Dispatcher.CurrentDispatcher;
			}

			/// <summary>
			/// Result exists only after this call, so PutAccount depends on it running first.
			/// </summary>
			public override void Initialize(int expectedCount)
			{
				Result = new List<Account>(expectedCount);
			}

			public override void Complete()
			{
				dispatcher.BeginInvoke(DispatcherPriority.Normal, onFinished, this);
			}

			/// <summary>
			/// The error is recorded before completing, and ShowAccounts checks it before reading
			/// Result.
			/// </summary>
			public override void SetError(string text)
			{
				Error = text;
				Complete();
			}

			public override void PutAccount(Account account)
			{
				Result.Add(account);
			}

			public void Cancel()
			{
				IsCanceled = true;
			}
		}

		sealed class AccountItem : ComboBoxItem
		{
			public Account Value { get; private set; }

			/// <summary>
			/// Placeholder items set no Value, so OnSelectionChanged assigns the field its default
			/// value if one is chosen while the list is valid.
			/// </summary>
			public AccountItem(string text)
			{
				Content = text;
			}

			public AccountItem(Account account, bool isAllowed)
			{
				Value = account;
				Content = account.ToFullString();
				IsEnabled = isAllowed;
			}
		}

		#endregion
	}
}
