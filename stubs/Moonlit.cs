/*
 * Stand-in for the maker's framework package (Moonlit.DependencyInjection and
 * MoonlitValidationException), which no registry serves. It holds only the members that the
 * library uses: the two dependency markers, which register nothing, and the validation exception.
 */
using System;

namespace Moonlit.DependencyInjection
{
    public interface ITransientDependency
    {
    }

    public interface ISingletonDependency
    {
    }
}

namespace Moonlit
{
    public class MoonlitValidationException : Exception
    {
        public MoonlitValidationException(string message) : base(message)
        {
        }
    }
}
