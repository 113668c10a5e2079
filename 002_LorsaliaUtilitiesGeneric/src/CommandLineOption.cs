using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// One option of a command line, tied to a field (or property) of its owner: the parser writes
    /// the parsed value into that member. Supported types are string, bool, int and enums.
    /// </summary>
    public class CommandLineOption
    {
        private readonly object m_Owner;

        private readonly MemberInfo m_Member;

        private CommandLineOption(object owner, MemberInfo member, Type type, string description, string name, CommandOptionFlag flags)
        {
            m_Owner = owner;
            m_Member = member;
            ValueType = type;
            Description = description;
            Flags = flags;
            Name = name ?? (member.Name.StartsWith("m_") ? member.Name.Substring(2) : member.Name);
        }

        /// <summary>
        /// The option for the member that field names, e.g. Create(this, () => m_Width, "width");
        /// its name is the given one or the member's name without "m_".
        /// </summary>
        public static CommandLineOption Create<T>(object owner, Expression<Func<T>> field, string description, string name = null, CommandOptionFlag flags = CommandOptionFlag.None)
        {
            if (!(field.Body is MemberExpression member) || !(member.Member is FieldInfo || member.Member is PropertyInfo))
            {
                throw new ArgumentException("The expression must name a field or property", nameof(field));
            }
            return new CommandLineOption(owner, member.Member, typeof(T), description, name, flags);
        }

        public string Name { get; }

        public string Description { get; }

        public CommandOptionFlag Flags { get; }

        internal Type ValueType { get; }

        internal bool IsFlag => ValueType == typeof(bool);

        /// <summary>
        /// Parses the text written after the option's name (null when there was none) and stores
        /// the value in the owner's member. False when the text does not fit the member's type.
        /// </summary>
        internal bool SetValue(string text)
        {
            object value;
            if (ValueType == typeof(bool))
            {
                if (text == null)
                {
                    value = true;
                }
                else if (bool.TryParse(text, out bool b))
                {
                    value = b;
                }
                else
                {
                    return false;
                }
            }
            else if (text == null)
            {
                return false;
            }
            else if (ValueType == typeof(string))
            {
                value = text;
            }
            else if (ValueType == typeof(int))
            {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                {
                    return false;
                }
                value = i;
            }
            else if (ValueType.IsEnum)
            {
                try
                {
                    value = Enum.Parse(ValueType, text, true);
                }
                catch (ArgumentException)
                {
                    return false;
                }
                if (!Enum.IsDefined(ValueType, value))
                {
                    return false;
                }
            }
            else
            {
                throw new NotSupportedException($"Option /{Name}: type {ValueType.Name} is not supported");
            }
            if (m_Member is FieldInfo fieldInfo)
            {
                fieldInfo.SetValue(m_Owner, value);
            }
            else
            {
                ((PropertyInfo)m_Member).SetValue(m_Owner, value);
            }
            return true;
        }

        /// <summary>
        /// The option as the usage shows it, e.g. "/v:&lt;text&gt;", "/MultiMon" or
        /// "/UriRegistration:{Default|CurrentUser|LocalMachine}".
        /// </summary>
        internal string Syntax
        {
            get
            {
                if (IsFlag)
                {
                    return "/" + Name;
                }
                if (ValueType.IsEnum)
                {
                    return "/" + Name + ":{" + string.Join("|", Enum.GetNames(ValueType)) + "}";
                }
                return "/" + Name + (ValueType == typeof(int) ? ":<number>" : ":<text>");
            }
        }
    }
}
