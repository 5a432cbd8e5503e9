/*
 * Object model of the server configuration file. The root holds the server name, Web API port,
 * admin credentials, optional external users, server connection lists, channel bindings and
 * generic rule groups. JsonServerConfig reads and writes it while skipping null values, so the
 * nullable lists come back as null when they are absent from the file. Classes that have only a
 * parameterized constructor are filled by Json.NET through that constructor, with parameter names
 * matched to JSON properties.
 */
#nullable enable

using Newtonsoft.Json;
using OrionIntegration.Converters;
using System;
using System.Collections.Generic;

namespace OrionIntegration.Configuration
{
    public class ServerConfig
    {
        public string Name { get; set; }
        public int WebApiPort { get; set; }
        public AdminUser Admin { get; set; }
        public List<User>? ExternalUsers { get; set; }

        public List<ServerSettings>? AnalyticServers { get; set; }
        public OrionIntegration? OrionIntegration { get; set; }
        public List<ChannelBinder>? ChannelBinders { get; set; }

        public List<ServerSettings>? VideoServers { get; set; }

        public List<GeneralRule<EventRule>>? EventRules { get; set; }
        public List<GeneralRule<ActionRule>>? ActionRules { get; set; }

        /// <summary>
        /// Json.NET calls this constructor before applying file values, so a file lacking Name,
        /// WebApiPort or Admin keeps these defaults; a newly created configuration file also holds
        /// exactly these values.
        /// </summary>
        public ServerConfig()
        {
            Name = "Orion Integration Server";
            WebApiPort = 5010;

            Admin = new AdminUser("admin", "admin");
        }
    }

    public class AdminUser
    {
        public AdminUser(string login, string password)
        {
            Login = login;
            Password = password;
        }

        public string? Login { get; set; }
        public string? Password { get; set; }
    }

    public class User
    {
        public User(string login, string password)
        {
            Login = login;
            Password = password;
        }

        /// <summary>
        /// Login is get-only, so Json.NET can set Login and Password only through the constructor
        /// parameters of the same names.
        /// </summary>
        public string Login { get; }
        /// <summary>
        /// Password passes through PasswordProtectJsonConverter on every serialize and deserialize,
        /// including clones.
        /// </summary>
        [JsonConverter(typeof(PasswordProtectJsonConverter))] 
        public string Password { get; }
    }

    public class ServerSettings
    {
        public ServerSettings(string host, int port, string login, string password)
        {
            Host = host;
            Port = port;
            Login = login;
            Password = password;
        }

        public string Host { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// As with User, Login and Password are get-only and change only by building a new
        /// instance, while Host and Port are settable.
        /// </summary>
        public string Login { get; }
        [JsonConverter(typeof(PasswordProtectJsonConverter))] 
        public string Password { get; }
    }

    public class OrionIntegration
    {
        public OrionIntegration(string host, int port, string login, string password)
        {
            Host = host;
            Port = port;
            Login = login;
            Password = password;
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }

    public class ChannelBinder 
    {
        public ChannelBinder(string channelMarker, int readerId)
        {
            ChannelMarker = channelMarker;
            ReaderId = readerId;
        }

        public string ChannelMarker { get; set; }
        public int ReaderId { get; set; }
    }
    
    /// <summary>
    /// Pairs a marker string with a read-only list of rules of type T; ServerConfig uses it for
    /// both event rules and action rules.
    /// </summary>
    public class GeneralRule<T>
    {
        public GeneralRule(string marker, IReadOnlyList<T> rules)
        {
            Marker = marker;
            Rules = rules;
        }

        public string Marker { get; set; }
        public IReadOnlyList<T> Rules { get; set; }
    }

    public class ActionRule : ConditionRule
    {
        public ActionRule(string id, string name, IReadOnlyList<EventCondition> conditions, int? actionId)
            : base(id, name, conditions)
        {
            ActionId = actionId;
        }

        /// <summary>
        /// ActionId is optional; a null value is left out of the saved file.
        /// </summary>
        public int? ActionId { get; set; }
    }

    public class EventRule : ConditionRule
    {
        public EventRule(string id, string name, IReadOnlyList<EventCondition> conditions) : base(id, name, conditions)
        {

        }
    }

    public class ConditionRule
    {
        public ConditionRule(string id, string name, IReadOnlyList<EventCondition> conditions)
        {
            Id = id;
            Name = name;
            EventConditions = conditions;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public IReadOnlyList<EventCondition> EventConditions { get; set; }
    }

    public class EventCondition
    {
        /// <summary>
        /// Only Id, Attribute, Condition and Value are required; the value id, sub-value and
        /// sub-value id default to null.
        /// </summary>
        public EventCondition(string id, string attribute, string condition, string value, 
            int? valueId = default(int?), string? subValue = null, int? subValueId = default(int?))
        {
            Id = id;
            Attribute = attribute;
            Condition = condition;
            Value = value;
            ValueId = valueId;
            SubValue = subValue;
            SubValueId = subValueId;
        }

        public string Id { get; set; }
        public string Attribute { get; set; }
        public string Condition { get; set; }
        public string Value { get; set; }
        public int? ValueId { get; set; }
        public string? SubValue { get; set; }
        public int? SubValueId { get; set; }
    }
}
