using System;

namespace ZaltaRel.App
{
    /// <summary>Les options de développement passées en ligne de commande (-rdAmis URL, -rdCapture...).</summary>
    public static class DevCapture
    {
        /// <summary>
        /// La valeur qui suit l'option, "" pour une option sans valeur, null quand elle n'y est pas.
        /// </summary>
        public static string Argument(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, name);
            if (at < 0)
            {
                return null;
            }
            // The next word is the value unless it is itself an option.
            return at + 1 < args.Length && !args[at + 1].StartsWith("-") ? args[at + 1] : "";
        }
    }
}
