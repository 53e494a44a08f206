/*
 * Runs one call per process: Main looks its single argument up in Calls, runs that handler on
 * standard input and prints the object it returns. Call<T> handlers return the filled
 * DirectoryResponse, Register may return a basket, and Send handlers return null, so queue runs
 * print nothing. The exit code tells only whether the call name was usable, not whether the
 * request succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

using Business.ProcessorObjects;

using UserDirectoryRPC;

namespace Business
{
    /// <summary>
    /// The start: "UserDirectory Call" reads the call's package as JSON from standard input, calls the Business method
    /// with a new DirectoryResponse and prints the response as JSON. The e-mail queues read no input.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Property names match in any case, and enums travel as names, so an error Key prints as
        /// "EMAIL_NOT_AVAILABLE" and EnumAction is read from "Assign".
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Keys must match the argument exactly, case included, so "login" is refused; the type
        /// argument of each Call fixes that entry's package type.
        /// </summary>
        private static readonly Dictionary<string, Func<TextReader, object>> Calls = new Dictionary<string, Func<TextReader, object>>
        {
            { "Ping", Call<DirectoryPing>(Ping.Pong) },
            { "Login", Call<DirectoryLogin>(User.Login) },
            { "Register", Register },
            { "Update", Call<DirectoryUpdate>(User.Update) },
            { "Activate", Call<DirectoryToken>(User.Activate) },
            { "RequestPasswordReset", Call<DirectoryPasswordReset>(User.RequestPasswordReset) },
            { "ConfirmPasswordReset", Call<DirectoryToken>(User.ConfirmPasswordReset) },
            { "ChangePassword", Call<DirectoryPasswordChange>(User.ChangePassword) },
            { "UpdateLicense", Call<DirectoryProductLicense>(UserLicense.Update) },
            { "SendUnsent", Send(EmailMessenger.SendUnsent) },
            { "SendFailed", Send(EmailMessenger.SendFailed) },
            { "SendFailedOverFive", Send(EmailMessenger.SendFailedOverFive) }
        };

        public static int Main(string[] args)
        {
            Func<TextReader, object> call;
            // On a wrong argument count or an unknown name, standard input is never read.
            if (args.Length != 1 || !Calls.TryGetValue(args[0], out call))
            {
                Console.Error.WriteLine("Usage: UserDirectory <Call>, with the package as JSON on standard input. Calls: " + string.Join(", ", Calls.Keys));
                return 1;
            }
            object response = call(Console.In);
            // A refused request still prints its response and returns 0; only ProcessSuccess in
            // the JSON shows the outcome.
            if (response != null)
                Console.WriteLine(JsonSerializer.Serialize(response, Options));
            return 0;
        }

        private static Func<TextReader, object> Call<T>(Action<T, DirectoryResponse> method)
        {
            return input =>
            {
                DirectoryResponse response = new DirectoryResponse();
                // An empty input makes JsonSerializer throw, and the exception escapes Main.
                method(JsonSerializer.Deserialize<T>(input.ReadToEnd(), Options), response);
                return response;
            };
        }

        /// <summary>
        /// A JSON array registers a batch, with one response per package in the basket.
        /// </summary>
        private static object Register(TextReader input)
        {
            string json = input.ReadToEnd();
            // Standard input is already used up, so a single package is passed on through a
            // StringReader over the same text.
            if (!json.TrimStart().StartsWith("["))
                return Call<DirectoryUser>(User.Register)(new StringReader(json));
            List<DirectoryUser> packages = JsonSerializer.Deserialize<List<DirectoryUser>>(json, Options);
            IsysDirectoryResponseBasket basket = new IsysDirectoryResponseBasket();
            // One blank response per package, in package order, for User.Register to fill; "[]"
            // gives an empty basket.
            basket.Responses.AddRange(packages.Select(x => new DirectoryResponse()));
            User.Register(packages, basket);
            return basket;
        }

        private static Func<TextReader, object> Send(Action method)
        {
            // The reader is ignored, so queue calls need no input.
            return input =>
            {
                method();
                return null;
            };
        }
    }
}
