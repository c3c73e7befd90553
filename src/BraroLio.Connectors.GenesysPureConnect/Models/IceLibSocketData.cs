/*
 * In-memory models for agents, skills and workgroups, plus a raw socket message carrying an id, a
 * type and a value dictionary. Each keeps an IceLibData dictionary of raw values, which the table
 * creators copy into rows by key. Agent and Workgroup also carry the per-key longest-waiting dates
 * read through IIceLibData by GetLongestWaitTime.
 */
using BraroLio.Connectors.GenesysPureConnect.Models.Interfaces;
using System;
using System.Collections.Generic;

namespace BraroLio.Connectors.GenesysPureConnect.Models
{
    //Data structure for Agent objects.
    public class Agent : IIceLibData
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Status {  get; set; }
        public string Notes { get; set; }
        public bool LoggedIn { get; set; }
        public List<string> MediaTypes { get; set; }
        /// <summary>
        /// default(DateTime) stands for unknown here, and GetTimeDifference turns it into zero.
        /// </summary>
        public DateTime StatusChanged { get; set; }
        public Dictionary<string, TimeSpan> CurrentLongestWaitingTime { get; set; }
        public Dictionary<string, DateTime> CurrentLongestWaitingDate { get; set; }
        /// <summary>
        /// Must be non-null for logged-in agents when skill rows count workgroup agents. Skills may
        /// be null.
        /// </summary>
        public List<string> Workgroups {  get; set; }
        public List<string> Skills { get; set; }
        public Dictionary<string, object> IceLibData { get; set; }
    }

    public class Skill
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }

        public List<string> Workgroups { get; set; }
        public List<string> Users { get; set; }

        public Dictionary<string, object> IceLibData { get; set; }

        /// <summary>
        /// The lists and dictionary are new containers, but the objects stored as IceLibData values
        /// are shared with the original. A null Users, Workgroups or IceLibData makes the
        /// collection constructors throw ArgumentNullException.
        /// </summary>
        public Skill Copy()
        {
            return new Skill
            {
                Id = this.Id,
                DisplayName = this.DisplayName,
                Users = new List<string>(this.Users),
                Workgroups = new List<string>(this.Workgroups),
                IceLibData = new Dictionary<string, object>(this.IceLibData),
            };
        }
    }

    public class Workgroup : IIceLibData
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }

        public List<string> Types { get; set; }

        public Dictionary<string, TimeSpan> CurrentLongestWaitingTime { get; set; }
        public Dictionary<string, DateTime> CurrentLongestWaitingDate { get; set; }


        public Dictionary<string, object> IceLibData { get; set; }

    }

    public class IceLibSocketData
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public Dictionary<string, object> IceLibData { get; set; }
    }
}
