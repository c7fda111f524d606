/*
 * Offers memory learning from a correction after a rewrite is delivered.
 */
using Quavimex.Models;

namespace Quavimex.Services;

public interface IMemoryLearningService
{
    Task OfferAfterDeliveryAsync(MemoryCorrection correction);
}
