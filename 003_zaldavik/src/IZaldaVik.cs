/*
 * Declares the operations on an Editrace environment. Most take a database alias connection string
 * and a base id, and return journal entries, trigger and connector states, global states, error
 * logs or archive history as types from zaldavik.Utils.
 */
using System;
using System.Collections.Generic;
using melvatra.Common.Models;
using zaldavik.Utils;

namespace zaldavik
{
    public interface IZaldaVik
    {

        List<Model_EJournal> doGetJournaux(long _baseId);

        /// <summary>
        /// Each list entry maps a trigger key to ABSENT, ENABLED or DISABLED.
        /// </summary>
        List<IDictionary<string, Enum_TriggerStatus>> doGetTriggersStatus(string _aliasConnectionString, int _baseId);

        /// <summary>
        /// The enable flag is an int here but a bool in doHandleTrigger, so callers must convert it
        /// differently for the two methods.
        /// </summary>
        void doHandleHistorisation(string _aliasConnectionString, int _baseId, string _userId, int _enabled);

        void doHandleTrigger(string _aliasConnectionString, int _baseId , Enum_Connecteur _connecteur, bool _enabled);

        IDictionary<Enum_Connecteur, Enum_ConnecteurStatus> doGetConnecteurStatus(string _aliasConnectionString, int _baseId);

        List<Enum_GlobalState> doGetGlobalStates(string _aliasConnectionString, int _baseId);

        List<Model_ELog> doGetErrorLogs(string _aliasConnectionString);

        void doSendErrorLogs(string _aliasConnectionString, int _baseId);

        List<Model_Archive> doGetArchiveHistory(int _baseId);

        void doArchiveData(string _aliasConnectionString, int _baseId, DateTime _dateFrom, DateTime _dateTo);

    }
}
