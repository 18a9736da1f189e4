/*
 * Holds the client's shared session state as a lazily created singleton: app details and server
 * files fetched through ApiService, login data, the chosen protocol and server, the active VPN
 * service and whether it is connected. RetryFetch loads ServerResponse and FileModel, each only
 * while it is still null, and CheckAS reports whether both are present. InitializeServers and
 * InitializeProtocols read ServerResponse, so it must be loaded before they are called. Changes to
 * the selection, protocol, VPN and connection state raise PropertyChanged, and expanders built by
 * InitializeServers set SelectedServer when clicked.
 */
using VelvaRix.App.CustomControls;
using VelvaRix.App.Models;
using VelvaRix.App.Pages;
using VelvaRix.App.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using static VelvaRix.App.OpenConfig;

namespace VelvaRix.App.Helpers
{
	public class ZenleFen : System.ComponentModel.INotifyPropertyChanged
	{
		private readonly ApiService _apiService = new ApiService();
		/// <summary>
		/// One ConnectedPage is created on first use and then reused, so navigating back to it
		/// keeps its state.
		/// </summary>
		private static readonly Lazy<ConnectedPage> _connectedPage = new Lazy<ConnectedPage>(() => new ConnectedPage());
		public Frame MainFrame { get; set; }
		private BaseVpnService _vpn;

		public BaseVpnService Vpn
		{
			get => _vpn;
			set
			{
				if (_vpn == value) return;
				_vpn = value;
				OnPropertyChanged(nameof(Vpn));
			}
		}
		public static ZenleFen Instance => _instance.Value;

		public static ConnectedPage ConnectedPage => _connectedPage.Value;
		private static readonly Lazy<ZenleFen> _instance = new Lazy<ZenleFen>(() => new ZenleFen());
		public ServerResponse ServerResponse { get; set; }
		public FilesViewModel FileModel { get; set; }
		public LoginViewModel Login { get; set; }
		private ExpanderItem _selectedServer;
		public ExpanderItem SelectedServer
		{
			get => _selectedServer;
			set
			{
				if (Equals(value, _selectedServer)) return;
				_selectedServer = value;
				OnPropertyChanged(nameof(SelectedServer));
			}
		}

		private string _selectProtocol;

		public string SelectProtocol
		{
			get => _selectProtocol;
			set
			{
				if (value == _selectProtocol) return;
				_selectProtocol = value;
				OnPropertyChanged(nameof(SelectProtocol));
			}
		}
		public string UserName { get; set; }
		public string Password { get; set; }
		public int RemainingDays { get; set; }
		private bool _isConnect;

		public bool IsConnect
		{
			get => _isConnect;
			set
			{
				if (value == _isConnect) return;
				_isConnect = value;
				OnPropertyChanged(nameof(IsConnect));
			}
		}
		public async Task<ResponseModel<ServerResponse>> FetchApp()
		{
			return await _apiService.GetAsync<ServerResponse>("GETAPPDETAILS&os=windows");
		}

		public async Task<ResponseModel<FilesViewModel>> Servers()
		{
			return await _apiService.GetAsync<FilesViewModel>("GETFILEDETAILS");
		}

        /// <summary>
        /// Fetches only the parts that are still null. An unsuccessful response leaves the property
        /// null so a later call tries again, and any exception is swallowed.
        /// </summary>
        public async Task RetryFetch()
		{
			try
			{
				if (ServerResponse == null)
				{
					var fetch = await FetchApp();
					if (fetch.IsSuccess)
					{
						ServerResponse = fetch.Response;
					}
				}
				if (FileModel == null)
				{
					var servers = await Servers();
					if (servers.IsSuccess)
					{
						FileModel = servers.Response;
                    }
                }
			}
			catch (Exception)
			{
				
			}
		}

        /// <summary>
        /// Raises change notifications for both properties, then returns true only when both have
        /// loaded.
        /// </summary>
        public bool CheckAS()
		{
            OnPropertyChanged(nameof(ServerResponse));
			OnPropertyChanged(nameof(FileModel));
			return ServerResponse != null && FileModel != null;
		}
		/// <summary>
		/// Keeps free servers whose Protocols text contains the protocol as a case-insensitive
		/// substring, so "vpn" would also match "openvpn". It then builds one expander per
		/// ServerImageName group, and clicks on each expander update SelectedServer.
		/// </summary>
		public List<ccExpander> InitializeServers(string protocol)
		{
			List<ccExpander> expanders = new List<ccExpander>();
			var groupedServers = ServerResponse.FreeServers
			.Where(a => a.Protocols.ToLower().Contains(protocol.ToLower()))
				.GroupBy(a => a.ServerImageName)
				.ToList();
			foreach (var group in groupedServers)
			{
				ccExpander expander = new ccExpander(group);

				expander.SelectServerClick += SelectServerForConnect_Click;

				expanders.Add(expander);
			}

			return expanders;
		}

		public List<string> InitializeProtocols()
		{
            // Needs Login to be set. Distinct compares whole Protocols strings, not the separate
            // names inside them.
            return ServerResponse.FreeServers.Where(a=> a.ServerGroup.Contains(Login.GroupName)).Select(a => a.Protocols).Distinct().ToList();
		}


		private void SelectServerForConnect_Click(object sender, RoutedEventArgs e)
		{
			// Clicks from senders that are not ExpanderItem are ignored, leaving the current
			// selection unchanged.
			if (sender is ExpanderItem expander)
			{
				SelectedServer = expander;
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Returns false and raises no notification when the new value equals the current one.
		/// </summary>
		protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}

		/// <summary>
		/// Returns true only with a non-blank protocol and a selected server.
		/// </summary>
		public bool ReadyToConnect()
		{
			return !string.IsNullOrWhiteSpace(SelectProtocol) && SelectedServer != null;
		}

	}

}
