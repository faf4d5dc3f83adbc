using System;
using System.Linq;
using System.Text;

namespace Think.PDAServer.Client
{
    /// <summary>
    /// One protocol line: the command's integer value, then each argument as base64 of its UTF-8 text,
    /// separated by spaces, so that no argument can break the line.
    /// </summary>
    internal class CommCommand
    {
        /// <summary>
        /// The command.
        /// </summary>
        public Command Command { get; set; }

        /// <summary>
        /// The command's arguments; their text is what travels.
        /// </summary>
        public object[] Arguments { get; set; }

        /// <summary>
        /// Makes a command with the given arguments.
        /// </summary>
        public static CommCommand CommonCommand(Command command, params object[] arguments)
            => new() { Command = command, Arguments = arguments };

        /// <summary>
        /// The text of argument <paramref name="index"/>, or <paramref name="defaultValue"/> where there is none.
        /// </summary>
        public string TryGetArgumentString(int index, string defaultValue)
            => Arguments != null && index < Arguments.Length && Arguments[index] != null ? Arguments[index].ToString() : defaultValue;

        /// <summary>
        /// The command as one line of UTF-8 text, without its line end.
        /// </summary>
        public byte[] ToBytes()
        {
            var arguments = (Arguments ?? Array.Empty<object>()).Select(a => " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(a?.ToString() ?? "")));
            return Encoding.UTF8.GetBytes(((int)Command).ToString() + string.Concat(arguments));
        }

        /// <summary>
        /// Reads a command back from <see cref="ToBytes"/>; null for bytes that are not a command.
        /// </summary>
        public static CommCommand FromBytes(byte[] data)
        {
            var parts = Encoding.UTF8.GetString(data).Split(' ');
            if (!int.TryParse(parts[0], out int value) || !Enum.IsDefined(typeof(Command), value))
                return null;

            var arguments = new object[parts.Length - 1];
            for (int a = 1; a < parts.Length; ++a)
            {
                var bytes = new byte[parts[a].Length];
                if (!Convert.TryFromBase64String(parts[a], bytes, out int length))
                    return null;
                arguments[a - 1] = Encoding.UTF8.GetString(bytes, 0, length);
            }
            return new() { Command = (Command)value, Arguments = arguments };
        }

        /// <summary>
        /// The command and its arguments, for the log.
        /// </summary>
        public override string ToString()
            => $"{Command}({string.Join(", ", Arguments ?? Array.Empty<object>())})";
    }
}
