/*
 * Writes a TeldevikResult's problems to the console: the inner exception message in red, then each
 * validation error in yellow, resetting the color after each block. A result with neither prints
 * nothing, and the method has no awaits, so it finishes synchronously; the result itself must not
 * be null.
 */
using System;
using System.Threading.Tasks;
using Terminus.BLL.Interfaces;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.SupportServices
{
    public class UnniValidationService : ITeldevikValidationService
    {
        public async Task ProcessResult(TeldevikResult result)
        {
            if (result.InnerException != null)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Произошла ошибка:");
                Console.WriteLine(result.InnerException.Message);
                Console.ResetColor();
            }

            // A null or empty Errors list is skipped, so the yellow header only appears when there
            // is at least one error.
            if (result.Errors != null && result.Errors.Count > 0)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Ошибки валидации:");
                foreach (var error in result.Errors)
                {
                    Console.WriteLine($"- {error}");
                }
                Console.ResetColor();
            }
        }
    }
}
