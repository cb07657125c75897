// Stand-in for Rhino's RhinoCommon API: Rhino.Input.GetResult and Rhino.Input.Custom (GetString).
// Prompts print to standard output; answers come from the running script's words, then stdin.
using Rhino.Commands;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        String = 7,
    }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        private string _prompt = string.Empty;
        private string _string = string.Empty;
        private GetResult _result = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? string.Empty;

        /// <summary>Cancel for GetResult.Cancel (or nothing got yet), otherwise Success.</summary>
        public Result CommandResult() => _result is GetResult.Cancel or GetResult.NoResult ? Result.Cancel : Result.Success;

        public string StringResult() => _string;

        /// <summary>
        /// Shows "prompt &lt;default&gt;:" and reads one answer. An empty answer takes the default
        /// (Cancel when there is none); end of input cancels.
        /// </summary>
        protected GetResult GetStringAnswer(string defaultString)
        {
            RhinoApp.WriteLine(_prompt + (string.IsNullOrEmpty(defaultString) ? "" : " <" + defaultString + ">") + ":");
            string answer = RhinoApp.ReadCommandLine()?.Trim();
            if (string.IsNullOrEmpty(answer))
                answer = answer == null ? null : defaultString;
            _string = answer ?? string.Empty;
            _result = string.IsNullOrEmpty(answer) ? GetResult.Cancel : GetResult.String;
            return _result;
        }
    }

    public class GetString : GetBaseClass
    {
        private string _default = string.Empty;

        public void SetDefaultString(string defaultValue) => _default = defaultValue ?? string.Empty;

        public GetResult Get() => GetStringAnswer(_default);
    }
}
