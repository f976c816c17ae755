using Resto.Front.Api;
using Resto.Front.Api.Attributes;

using System.Collections.Generic;
using System.Linq;

namespace BribeZa
{
	/// <summary>
	/// Плагин
	/// </summary>
	[PluginLicenseModuleId(21012901)]
	public sealed class Plugin : IFrontPlugin
	{
		/// <summary>
		/// Конструктор
		/// </summary>
		public Plugin()
		{
			Log.TraceInfo($"СтартуетПлагин");
			// Dispose pops subscriptions, so they are released in reverse order of creation.
			subscriptions.Push(new Front());
		}

		/// <summary>
		/// Этот метод вызывается при остановке плагина
		/// </summary>
		public void Dispose()
		{
			while (subscriptions.Any())
			{
				var subscription = subscriptions.Pop();
				// A RemotingException from one subscription is ignored so the rest are still
				// disposed.
				try
				{
					subscription.Dispose();
				}
				catch (System.Runtime.Remoting.RemotingException)
				{
				}
			}
			Log.TraceInfo($" + ОстановленПлагин");
		}

		/// <summary>
		/// Хранит подписки на методы
		/// </summary>
		private readonly Stack<System.IDisposable> subscriptions = new Stack<System.IDisposable>();
	}
}
