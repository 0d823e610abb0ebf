using System.Collections.Generic;

namespace PellaRel.CTI
{
    /// <summary>
    /// Init takes untyped params, so their count, order and types depend on each provider. Calls
    /// are handed out as the abstract CTICall, and each provider supplies its own subclass.
    /// </summary>
    public interface ICTIProvider
    {
        bool IsInitialized { get; } /// Провайдер проинициализирован?

        /// Параметры подключения к CTI серверу
        void Init(params object[] Params);

        /// Соединиться с CTI сервером
        void Connect();

        /// Разъединиться с CTI сервером
        void Disconnect();

        /// Соединение с CTI сервером установлено?
        bool IsConnected { get; }

        /// Все активные соединения (входящие и исходящие)
        List<CTICall> GetActiveCalls { get; }

        /// Все активные входящие соединения
        List<CTICall> GetInboundActiveCalls { get; }

        /// Все активные исходящие соединения
        List<CTICall> GetOutboundActiveCalls { get; }

        /// Начать новый исходящий вызов
        CTICall MakeOutboundCall(string number);

        /// Завершить соедниение
        void HangUpCall( CTICall call);

        /// Убрать вызов из списка вызовов
        void RemoveCallFromList( CTICall call);

        /// событие: новый входящий вызов
        event CTIStartInboundCallEventHandler OnStartInboundCall;

        /// событие: изменился статус вызова
        event CTINewCallStateEventHandler OnNewCallState;

        /// событие: вызов завершен
        event CTIHangUpCallEventHandler OnHangUpCall;

        /// событие: соединение с сервером потеряно
        event CTIDisconnectEventHandler OnDisconnect;
    }
}
