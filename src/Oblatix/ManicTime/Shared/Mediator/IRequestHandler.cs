/*
 * Contract for async request handlers; the UI endpoint finds Handle by name.
 */
namespace Oblatix.ManicTime.Shared.Mediator;

public interface IRequestHandler<in TRequest, TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}
