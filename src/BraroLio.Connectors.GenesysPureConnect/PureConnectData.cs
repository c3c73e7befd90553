/*
 * Keeps an in-memory picture of skills, workgroups and agents, each in a ConcurrentDictionary
 * keyed by configuration id, and fed by two kinds of update. The ICWS list methods treat each
 * incoming list as the full set: they first drop stored entries whose ids are absent, then create
 * or refresh the rest from the response fields. The IceLib methods never remove anything; they add
 * entries or replace an entry's IceLibData and leave the list-derived fields alone. For workgroups
 * they also work out when each longest-time figure started, through HandleTime. Every public
 * writer locks the dictionary it changes, so list and IceLib updates to the same collection run
 * one at a time, and the bool-returning writers log any exception and return false.
 */
using BraroLio.Connectors.GenesysPureConnect.Models;
using BraroLio.Connectors.GenesysPureConnect.Models.Interfaces;
using BraroLio.Shared.Connectors;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

namespace BraroLio.Connectors.GenesysPureConnect
{
    /// <summary>
    /// Updates change stored entries in place and return the same object, so a reference taken from
    /// a dictionary shows later refreshes. New ids store newly built objects.
    /// </summary>
    public class PureConnectData
    {
        /// <summary>
        /// The logger is typed on BaseConnector, so its messages are logged under that category
        /// rather than under this class.
        /// </summary>
        public ILogger<BaseConnector> _logger;
        /// <summary>
        /// Written by UpdateSkillsList, AddOrUpdateSkillData and ResetWaitingSkillValues, which all
        /// use this instance as their lock object.
        /// </summary>
        public ConcurrentDictionary<string, Skill> SkillData { get; set; } = new ConcurrentDictionary<string, Skill>();
        public ConcurrentDictionary<string, Workgroup> WorkgroupData { get; set; } = new ConcurrentDictionary<string, Workgroup>();
        /// <summary>
        /// Written by UpdateAgentsList, UpdateAgentStatus and AddOrUpdateAgentData, so an entry may
        /// hold only the fields that one of those sources sets.
        /// </summary>
        public ConcurrentDictionary<string, Agent> AgentData { get; set; } = new ConcurrentDictionary<string, Agent>();

        public PureConnectData(ILogger<BaseConnector> logger)
        {
            _logger = logger;
        }

        #region ICWS Updates
        #region LIST updates

        /// <summary>
        /// Replaces the skill set with skillResponses. Ids missing from the list are removed first,
        /// then each response creates a new Skill or refreshes the stored one. A null or empty list
        /// returns false before the lock, so an empty reply never clears SkillData.
        /// </summary>
        public bool UpdateSkillsList(List<SkillResponse> skillResponses)
        {
            if (skillResponses == null || skillResponses.Count == 0)
            {
                return false;
            }

            try
            {
                lock (SkillData)
                {
                    RemoveSkillsNotInList(skillResponses);

                    // Once this loop finishes, the keys match the incoming ids exactly. If an id
                    // appears twice, the first response creates the skill and the second one
                    // updates it.
                    foreach (var skillResponse in skillResponses)
                        SkillData.AddOrUpdate(skillResponse.ConfigurationId.Id,
                        key => CreateSkill(skillResponse),
                        (key, oldValue) => { UpdateSkill(skillResponse, ref oldValue); return oldValue; });

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("The following error occured while updating the ICWS skills list: " + ex.Message);
                _logger.LogError("Stack trace: " +  ex.StackTrace);

                // If an exception stops the loop part way, the removals and the earlier upserts
                // stay in place even though false is returned.
                return false;
            }
        }

        /// <summary>
        /// Both assignment lists start empty and are replaced only when the response carries
        /// assignments, so they are never null. IceLibData stays empty until an IceLib update
        /// replaces it.
        /// </summary>
        private Skill CreateSkill(SkillResponse skillResponse)
        {
            var skill = new Skill
            {
                Id = skillResponse.ConfigurationId.Id,
                DisplayName = skillResponse.ConfigurationId.DisplayName,
                Workgroups = new List<string>(),
                Users = new List<string>(),
                IceLibData = new Dictionary<string, object>()
            };

            if (skillResponse.WorkgroupAssignments != null)
                skill.Workgroups = skillResponse.WorkgroupAssignments.Select(x => x.Id.Id).ToList();

            if (skillResponse.UserAssignments != null)
                skill.Users = skillResponse.UserAssignments.Select(x => x.Id.Id).ToList();

            return skill;
        }

        /// <summary>
        /// Changes the stored skill in place. An assignment section that is null in the response
        /// keeps the previous list rather than clearing it, and IceLibData is left untouched.
        /// </summary>
        private static void UpdateSkill(SkillResponse skillResponse, ref Skill skill)
        {
            skill.DisplayName = skillResponse.ConfigurationId.DisplayName;

            if (skillResponse.WorkgroupAssignments != null)
            {
                skill.Workgroups = skillResponse.WorkgroupAssignments.Select(x => x.Id.Id).ToList();
            }

            if (skillResponse.UserAssignments != null)
            {
                skill.Users = skillResponse.UserAssignments.Select(x => x.Id.Id).ToList();
            }
        }

        /// <summary>
        /// Example: stored A, B, C and incoming B, D removes A and C here; D is then added by the
        /// caller's loop.
        /// </summary>
        private void RemoveSkillsNotInList(List<SkillResponse> incomingSkills)
        {
            var existingSkillIds = SkillData.Select(x => x.Key).ToList();
            var newSkillIds = incomingSkills.Select(x => x.ConfigurationId.Id).ToList();

            foreach (var currentSkillId in existingSkillIds)
                if (!newSkillIds.Contains(currentSkillId))
                    SkillData.Remove(currentSkillId, out _);
        }

        /// <summary>
        /// Uses the same replace-the-set flow as UpdateSkillsList but has no empty-list guard. An
        /// empty list removes every agent and returns true. A null list throws inside the try, so
        /// the error is logged and false is returned.
        /// </summary>
        public bool UpdateAgentsList(List<AgentResponse> agentResponses)
        {
            try
            {
                lock (AgentData)
                {
                    RemoveAgentsNotInList(agentResponses);

                    foreach (var agentResponse in agentResponses)
                        AgentData.AddOrUpdate(agentResponse.ConfigurationId.Id,
                        key => CreateAgent(agentResponse),
                        (key, oldValue) =>
                        {
                            UpdateAgent(agentResponse, ref oldValue);
                            return oldValue;
                        });

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("The following error occured while updating the ICWS Agents list: " + ex.Message);
                _logger.LogError("Stack trace: " + ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// StatusChanged starts at the local time of creation. UpdateAgent moves it only when the
        /// status text changes.
        /// </summary>
        private Agent CreateAgent(AgentResponse agentResponse)
        {
            var agent = new Agent
            {
                Id = agentResponse.ConfigurationId.Id,
                DisplayName = agentResponse.ConfigurationId.DisplayName,
                Status = agentResponse.StatusText,
                StatusChanged = DateTime.Now,
                MediaTypes = new List<string>(),
                Workgroups = new List<string>(),
                Skills = new List<string>()
            };

            // MediaTypes comes from the effective utilizations only. Without them the list stays
            // empty rather than null.
            if (agentResponse.Utilizations != null && agentResponse.Utilizations.EffectiveValue != null)
            {
                agent.MediaTypes = GetUtilizationTypes(agentResponse.Utilizations.EffectiveValue);
            }

            if (agentResponse.Workgroups != null)
            {
                agent.Workgroups = agentResponse.Workgroups.Select(x => x.Id).ToList();
            }

            if (agentResponse.Skills != null && agentResponse.Skills.EffectiveValue != null)
            {
                agent.Skills = agentResponse.Skills.EffectiveValue.Select(x => x.Id.Id).ToList();
            }
            agent.IceLibData = new Dictionary<string, object>();
            return agent;
        }

        /// <summary>
        /// Changes the stored agent in place. Sections that are null in the response keep their old
        /// values. LoggedIn, Notes and IceLibData are set only by the status and IceLib methods.
        /// </summary>
        private static void UpdateAgent(AgentResponse agentResponse, ref Agent agent)
        {
            agent.DisplayName = agentResponse.ConfigurationId.DisplayName;

            if (agentResponse.Utilizations != null && agentResponse.Utilizations.EffectiveValue != null)
            {
                agent.MediaTypes = GetUtilizationTypes(agentResponse.Utilizations.EffectiveValue);
            }

            if (agentResponse.Workgroups != null)
            {
                agent.Workgroups = agentResponse.Workgroups.Select(x => x.Id).ToList();
            }

            if (agentResponse.Skills != null && agentResponse.Skills.EffectiveValue != null)
            {
                agent.Skills = agentResponse.Skills.EffectiveValue.Select(x => x.Id.Id).ToList();
            }

            // StatusChanged moves only when the text differs, so repeated polls keep the original
            // time. Example: stored Available with incoming Available keeps the timestamp, while
            // incoming Away sets both fields to now. A null stored status always takes the new
            // text and the new timestamp.
            if (agent.Status == null || agent.Status != agentResponse.StatusText)
            {
                agent.Status = agentResponse.StatusText;
                agent.StatusChanged = DateTime.Now;
            }
        }

        private void RemoveAgentsNotInList(List<AgentResponse> incomingAgents)
        {
            // Both id sequences are lazy queries, so newAgentIds runs its Select again for each
            // stored id. The removals are the same as in the skill version.
            var existingAgentIds = AgentData.Select(x => x.Key);
            var newAgentIds = incomingAgents.Select(x => x.ConfigurationId.Id);

            foreach (var currentAgentId in existingAgentIds)
                if (!newAgentIds.Contains(currentAgentId))
                    AgentData.Remove(currentAgentId, out _);
        }

        /// <summary>
        /// Applies per-user status records without pruning. An unknown user id creates a bare Agent
        /// holding only Id, LoggedIn, StatusChanged and Notes, and UpdateAgentsList can fill in the
        /// rest later. Here StatusChanged comes from the record and overwrites the local time that
        /// UpdateAgent sets.
        /// </summary>
        public bool UpdateAgentStatus(List<UserStatusResponse> userStatuses)
        {
            try
            {
                lock (AgentData)
                {
                    foreach (var status in userStatuses)
                        AgentData.AddOrUpdate(status.UserId,
                            key => new Agent { Id = status.UserId, LoggedIn = status.LoggedIn, StatusChanged = GetDateTimeFromString(status.StatusChanged), Notes = status.Notes },
                            (key, oldValue) =>
                            {
                                oldValue.LoggedIn = status.LoggedIn;
                                // A time string that cannot be parsed throws here and stops the
                                // rest of the batch. Agents already processed keep their changes.
                                oldValue.StatusChanged = GetDateTimeFromString(status.StatusChanged);
                                oldValue.Notes = status.Notes;
                                return oldValue;
                            });

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("The following error occured while updating the ICWS agent statuses: " + ex.Message);
                _logger.LogError("Stack trace: " + ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Makes a compact timestamp readable by DateTime.Parse by inserting separators at fixed
        /// offsets; each offset counts the characters already inserted. Traced on the pattern
        /// YYYYMMDDThhmmss: index 4 gives YYYY-MMDDThhmmss, index 7 gives YYYY-MM-DDThhmmss, index
        /// 13 gives YYYY-MM-DDThh:mmss and index 16 gives YYYY-MM-DDThh:mm:ss. Input shorter than
        /// 13 characters throws ArgumentOutOfRangeException, and parsing uses the current culture.
        /// </summary>
        private static DateTime GetDateTimeFromString(string statusChanged)
        {
            statusChanged = statusChanged.Insert(4, "-");
            statusChanged = statusChanged.Insert(7, "-");
            statusChanged = statusChanged.Insert(13, ":");
            statusChanged = statusChanged.Insert(16, ":");

            return DateTime.Parse(statusChanged);
        }

        /// <summary>
        /// Replace-the-set flow for workgroups, again without an empty-list guard. Updates leave
        /// IceLibData and the longest-wait tracking dictionaries untouched.
        /// </summary>
        public bool UpdateWorkgroupList(List<WorkgroupResponse> workgroupResponses)
        {
            try
            {
                lock (WorkgroupData)
                {
                    RemoveWorkgroupsNotInList(workgroupResponses);

                    foreach (var workgroupResponse in workgroupResponses)
                        WorkgroupData.AddOrUpdate(workgroupResponse.ConfigurationId.Id,
                        key => CreateWorkgroup(workgroupResponse),
                        (key, oldValue) =>
                        {
                            oldValue.DisplayName = workgroupResponse.ConfigurationId.DisplayName;
                            // Unlike skills and agents, a response without Utilizations clears
                            // Types instead of keeping the old list.
                            oldValue.Types = workgroupResponse.Utilizations != null
                                ? GetUtilizationTypes(workgroupResponse.Utilizations)
                                : new List<string>();
                            return oldValue;
                        });

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("The following error occured while updating the ICWS workgroups list: " + ex.Message);
                _logger.LogError("Stack trace: " +  ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Types is empty unless utilizations are present, and IceLibData stays empty until an
        /// IceLib update replaces it.
        /// </summary>
        private Workgroup CreateWorkgroup(WorkgroupResponse workgroupResponse)
        {
            var workgroup = new Workgroup
            {
                Id = workgroupResponse.ConfigurationId.Id,
                DisplayName = workgroupResponse.ConfigurationId.DisplayName,
                Types = new List<string>(),
                IceLibData = new Dictionary<string, object>()
            };

            if (workgroupResponse.Utilizations != null)
            {
                workgroup.Types = GetUtilizationTypes(workgroupResponse.Utilizations);
            }

            return workgroup;
        }

        /// <summary>
        /// Removes stored ids that are absent from the incoming list, so an empty list clears
        /// WorkgroupData.
        /// </summary>
        private void RemoveWorkgroupsNotInList(List<WorkgroupResponse> incomingWorkgroups)
        {
            var existingWorkgroupIds = WorkgroupData.Select(x => x.Key);
            var newWorkgroupIds = incomingWorkgroups.Select(x => x.ConfigurationId.Id);

            foreach (var currentWorkgroupId in existingWorkgroupIds)
                if (!newWorkgroupIds.Contains(currentWorkgroupId))
                    WorkgroupData.Remove(currentWorkgroupId, out _);
        }
        #endregion
        #endregion

        #region IceLib Updates
        /// <summary>
        /// Merges IceLib statistics into SkillData without pruning. An unknown id creates a
        /// placeholder skill whose DisplayName is the id and whose assignment lists stay empty
        /// until UpdateSkillsList supplies them. A known id only has its IceLibData replaced.
        /// </summary>
        public bool AddOrUpdateSkillData(List<Skill> newSkills, bool isResetting = false)
        {
            try
            {
                lock (SkillData)
                {
                    foreach (var newData in newSkills)
                        SkillData.AddOrUpdate(
                        newData.Id,
                        new Skill { Id = newData.Id, DisplayName = newData.Id, Workgroups = new List<string>(), Users = new List<string>(), IceLibData = newData.IceLibData },
                        (key, updateValue) => { updateValue.IceLibData = newData.IceLibData; return updateValue; });

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("The following error occured while updating the IceLib Skills list: " + ex.Message);
                _logger.LogError("Stack trace: " +  ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// An unknown id stores the caller's Agent object itself. A known id keeps its ICWS-derived
        /// fields and only takes the new IceLibData.
        /// </summary>
        public bool AddOrUpdateAgentData(List<Agent> newAgents)
        {
            try
            {
                lock (AgentData)
                {
                    foreach (var newData in newAgents)
                        AgentData.AddOrUpdate(newData.Id,
                        newData,
                        (key, oldValue) => { oldValue.IceLibData = newData.IceLibData; return oldValue; });

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("The following error occured while updating the IceLib Agents list: " + ex.Message);
                _logger.LogError("Stack trace: " + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Merges IceLib workgroup statistics and, for each of seven longest-time keys, records the
        /// time and the moment it started. A new id runs HandleTime against newData itself. A known
        /// id runs it against the stored workgroup, so start dates from earlier calls can be kept.
        /// A null value under any of these keys throws and ends the batch with false.
        /// </summary>
        public bool AddOrUpdateWorkgroupData(List<Workgroup> newWorkgroups)
        {
            try
            {
                lock (WorkgroupData)
                {
                    foreach (var newData in newWorkgroups)
                        WorkgroupData.AddOrUpdate(
                        newData.Id,
                        key =>
                        {
                            // Handle LongestWaitTime
                            var iceLibData = HandleTime(newData, null, "ININ.Workgroup:LongestWaitTime");

                            // Handle LongestAvailable
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestAvailable");

                            // Handle LongestOnHoldTime
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestOnHoldTime");

                            // Handle LongestInboundACDInteraction
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestInboundACDInteraction");

                            // Handle LongestNonACDInteraction
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestNonACDInteraction");

                            // Handle LongestOutboundACDInteraction
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestOutboundACDInteraction");

                            // Handle LongestTalkTime
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestTalkTime");

                            // HandleTime received no previous data here, so it wrote the times and
                            // start dates into newData's own dictionaries before newData is
                            // stored.
                            return newData;
                        },
                        (key, oldValue) =>
                        {
                            // Handle LongestWaitTime
                            var iceLibData = HandleTime(newData, oldValue, "ININ.Workgroup:LongestWaitTime");

                            // Handle LongestAvailable
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestAvailable");

                            // Handle LongestOnHoldTime
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestOnHoldTime");

                            // Handle LongestInboundACDInteraction
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestInboundACDInteraction");

                            // Handle LongestNonACDInteraction
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestNonACDInteraction");

                            // Handle LongestOutboundACDInteraction
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestOutboundACDInteraction");

                            // Handle LongestTalkTime
                            iceLibData = HandleTime(newData, iceLibData, "ININ.Workgroup:LongestTalkTime");

                            // HandleTime returns the object it was given as previous data, so
                            // iceLibData is oldValue itself and these lines keep the dictionaries
                            // it just updated.
                            oldValue.CurrentLongestWaitingDate = iceLibData.CurrentLongestWaitingDate;
                            oldValue.CurrentLongestWaitingTime = iceLibData.CurrentLongestWaitingTime;
                            // The tracking dictionaries persist on the stored workgroup across
                            // calls, while IceLibData is replaced by the latest snapshot each
                            // time.
                            oldValue.IceLibData = newData.IceLibData;

                            return oldValue;
                        });

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("The following error occured while updating the IceLib Workgroups list: " + ex.Message);
                _logger.LogError("Stack trace: " +  ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Sets the waiting count to zero and the longest-waiting start to DateTime.MinValue on
        /// every stored skill, changing each IceLibData in place. There is no try/catch here, so
        /// any exception reaches the caller.
        /// </summary>
        public void ResetWaitingSkillValues()
        {
            lock (SkillData)
            {
                foreach (var skillItem in SkillData)
                {
                    var skill = skillItem.Value;
                    skill.IceLibData["ININ.Skill:InteractionsWaiting"] = 0;
                    skill.IceLibData["ININ.Skill:LongestWaitingStartTime"] = DateTime.MinValue;
                    // skill and skillItem.Value are the same object, so the assignments above have
                    // already changed the stored entry.
                    SkillData.TryUpdate(skillItem.Key, skill, skillItem.Value);
                }
            }
        }
        #endregion

        /// <summary>
        /// Convert the platform's utilisation types to a list of strings.
        /// </summary>
        private static List<string> GetUtilizationTypes(List<Utilization> utilizations)
        {
            // Counts only utilizations with MaxAssignable above zero and lists each label once, in
            // first-seen order. Example: Call max 1, Chat max 0, Email max 2, Call max 3 gives
            // Call, Email.
            var result = new List<string>();
            foreach (var utilization in utilizations.Where(x => x.MaxAssignable > 0).ToList())
            {
                var mediaType = GetMediaTypeFromUtilization(utilization);
                if (!result.Contains(mediaType))
                    result.Add(mediaType);
            }

            return result;
        }

        private static string GetMediaTypeFromUtilization(Utilization utilization)
        {
            // Unknown media type codes fall through to Invalid, the same label as the explicit
            // invalid code, so GetUtilizationTypes merges them into one entry.
            return utilization.MediaType switch
            {
                PureConnectConstants.InvalidMediaType => "Invalid",
                PureConnectConstants.CallMediaType => "Call",
                PureConnectConstants.ChatMediaType => "Chat",
                PureConnectConstants.EmailMediaType => "Email",
                PureConnectConstants.GenericMediaType => "Generic",
                PureConnectConstants.CallbackMediaType => "Callback",
                PureConnectConstants.WorkItemMediaType => "WorkItem",
                PureConnectConstants.SocialDirectMessageMediaType => "Social Direct Message",
                PureConnectConstants.SocialConversationMediaType => "Social Conversation",
                _ => "Invalid",
            };
        }

        /// <summary>
        /// Handle the time-calculations for the Longest Wait values.
        /// </summary>
        private static IIceLibData HandleTime(IIceLibData iceLibData, IIceLibData prevIceLibData, string timeObjectKey)
        {
            // With no previous data, the new object receives the tracking values; otherwise the
            // stored object does. That object is what every path below returns.
            var currentIceLibData = prevIceLibData ?? iceLibData;
            currentIceLibData = CreateDictionariesIfNecessary(currentIceLibData);

            // PureConnect IceLib provides this value as a time object, even though it's a counter/KPI.
            // Hence why we have to do the following:
            var timeObject = iceLibData.IceLibData[timeObjectKey];
            // The value is parsed from its string form, so both a TimeSpan and a string such as
            // 00:02:30 work. Anything TryParse rejects leaves the tracking entries for this key
            // unchanged.
            var success = TimeSpan.TryParse(timeObject.ToString()!, out var longestWaitTime);
            if (!success)
                return currentIceLibData;

            // When the longest wait time for a category goes above 10,000 days,
            // they're basically resetting the counter, and we don't want to make
            // any changes, or check any values anymore.
            bool isResetting = longestWaitTime.Days > 10000 || longestWaitTime == TimeSpan.Zero;
            // Zero also counts as a reset, so an idle category stores the MinValue markers instead
            // of a start date equal to now.
            if (isResetting)
                return RemoveLongestWaitTime(currentIceLibData, timeObjectKey);

            return AddOrUpdateLongestWaitTime(currentIceLibData, timeObjectKey, longestWaitTime);
        }

        /// <summary>
        /// The start date is recomputed only when the reported time differs from the stored one.
        /// Example: 00:02:30 seen at 10:00:00 stores a start of 09:57:30. The same 00:02:30 at
        /// 10:00:10 keeps 09:57:30, and a later 00:02:40 recomputes the start from that moment.
        /// </summary>
        private static IIceLibData AddOrUpdateLongestWaitTime(IIceLibData currentIceLibData, string timeObjectKey, TimeSpan longestWaitTime)
        {
            // As we're getting the longest wait time and not the current waiting times, we need to do some extra calculating
            // to make sure that the Dates are also correct when the value stays the same (as the Time won't change).
            if (!currentIceLibData.CurrentLongestWaitingTime.ContainsKey(timeObjectKey) || currentIceLibData.CurrentLongestWaitingTime[timeObjectKey] != longestWaitTime)
            {
                // Longest Wait Time has changed..
                currentIceLibData.CurrentLongestWaitingTime[timeObjectKey] = longestWaitTime;

                // .. so we need to calculate the new starttime.
                currentIceLibData.CurrentLongestWaitingDate[timeObjectKey] = DateTime.Now - longestWaitTime;
            }

            return currentIceLibData;
        }

        /// <summary>
        /// Because this writes both markers, the next non-zero time differs from the stored one and
        /// gets a fresh start date.
        /// </summary>
        private static IIceLibData RemoveLongestWaitTime(IIceLibData prevIceLibData, string timeObjectKey)
        {
            // Set time to small value, as the API can't accept NULL values
            prevIceLibData.CurrentLongestWaitingTime[timeObjectKey] = TimeSpan.MinValue;
            prevIceLibData.CurrentLongestWaitingDate[timeObjectKey] = DateTime.MinValue;
            return prevIceLibData;
        }

        /// <summary>
        /// Some objects can arrive without tracking dictionaries. Creating them here lets the time
        /// methods index them without null checks.
        /// </summary>
        private static IIceLibData CreateDictionariesIfNecessary(IIceLibData iceLibData)
        {
            if (iceLibData.CurrentLongestWaitingTime == null)
                iceLibData.CurrentLongestWaitingTime = new Dictionary<string, TimeSpan>();

            if (iceLibData.CurrentLongestWaitingDate == null)
                iceLibData.CurrentLongestWaitingDate = new Dictionary<string, DateTime>();

            return iceLibData;
        }
    }
}
