// Namespaces that the controller files import but that hold no type of their own.
namespace Fentevo.FentevoLib { }
namespace Fentevo.FentevoLib.Prerequisites { }
namespace Fentevo.SDK { }
namespace PelmeRia.Communication { }
namespace PelmeRia.Controllers.V9.Tables { }
namespace PelmeRia.Controllers.Base { }
