using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// One option of a command line, tied to a field of its owner: the parser writes the parsed
    /// value into that field. Supported types are string, bool, int and enums.
    /// </summary>
    public class CommandLineOption
    {
        private readonly object m_Owner;

        private readonly FieldInfo m_Field;

        private CommandLineOption(object owner, FieldInfo field, Type type, string description, string name, CommandOptionFlag flags)
        {
            m_Owner = owner;
            m_Field = field;
            ValueType = type;
            Description = description;
            Flags = flags;
            Name = name ?? (field.Name.StartsWith("m_") ? field.Name.Substring(2) : field.Name);
        }

        /// <summary>
        /// The option for the field that field names, e.g. Create(this, () => m_Width, "width");
        /// its name is the given one or the member's name without "m_".
        /// </summary>
        public static CommandLineOption Create<T>(object owner, Expression<Func<T>> field, string description, string name = null, CommandOptionFlag flags = CommandOptionFlag.None)
        {
            return new CommandLineOption(owner, (FieldInfo)((MemberExpression)field.Body).Member, typeof(T), description, name, flags);
        }

        public string Name { get; }

        public string Description { get; }

        public CommandOptionFlag Flags { get; }

        internal Type ValueType { get; }

        internal bool IsFlag => ValueType == typeof(bool);

        /// <summary>
        /// Parses the text written after the option's name (null when there was none) and stores
        /// the value in the owner's field. False when the text does not fit the field's type.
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
            m_Field.SetValue(m_Owner, value);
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
