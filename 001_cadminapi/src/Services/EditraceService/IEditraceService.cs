/*
 * Contract for operations keyed by an alias guid: reading statuses and startup info, building
 * grids of trigger statuses, history, activities and archives, enabling triggers for given
 * connectors, saving the history setting for a user, sending error logs, and archiving data
 * between two date bounds. Only startup info, the history grid and history saving are
 * asynchronous.
 */
using cadmin_api.Models;
using cadmin_api.StartupInfos;
using melvatra.Common.Models;
using zaldavik.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cadmin_api.Services.EditraceService
{
    public interface IEditraceService
    {
        List<Enum_GlobalState> doGetAliasStatutAction_Editrace(string _aliasGuid);
        Task<StartupInfos_Editrace> doGetStartupInfosAction_EdiTrace(string _aliasGuid);
        AbsGrid doBuildGridTriggerStatutsAction_Editrace(string _aliasGuid);
        Task<AbsGrid> doBuildGridTriggerHistorisationAction_Editrace(string _aliasGuid);
        AbsGrid doBuildGridTriggerActivitiesAction_Editrace(string _aliasGuid);
        void doEnableTriggerStatutAction_Editrace(string _aliasGuid, List<Enum_Connecteur> _connecteurs);
        Task doSaveTriggerHistorisationAction_Editrace(string _aliasGuid, Model_User _user, bool _enabled);
        void doSendErrorLogsAction_Editrace(string _aliasGuid);
        AbsGrid doBuildGridArchivesAction_Editrace(string _aliasGuid);
        void doArchiveDataAction_Editrace(string _aliasGuid, DateTime _borneInf, DateTime _borneSup);
    }
}
