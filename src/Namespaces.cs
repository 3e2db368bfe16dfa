// Namespaces the modules import that hold nothing the modules use.
namespace Alsaren.DataManager.Suids
{
}

namespace Alsaren.Infrastructure.DataTypes
{
}

namespace Alsaren.Infrastructure.Extensions
{
}

namespace Alsaren.Infrastructure.Profiling
{
}

namespace Alsaren.Models.Base.Enums
{
}
