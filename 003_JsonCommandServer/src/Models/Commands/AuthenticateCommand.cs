/*
 * Carries the key a client sends to open a session; the server compares it before execution, so
 * Apply only returns a BaseResponse.
 */
using JsonCommandServer.Services;

using MicroscopeCommon.Models.Commands;

namespace JsonCommandServer.Models.Commands;

internal class AuthenticateCommand : BaseCommand<SystemCommandExecutor>
{
    public required string AuthenticationSecretKey { get; init; }

    public override IResponse Apply(SystemCommandExecutor source, CancellationToken ct)
    {
        return new BaseResponse();
    }
}
