using AX.Target.Builder.Itf;
using AX.Target.MC7plus;
using Xunit;

namespace AX.MC7plus.Tests
{
    public class BuilderTests
    {
        [Fact]
        public void BuilderWithoutKeyAddsModule()
        {
            IBuilder builder = new Mc7PlusBuilder(new MemoryStreamFactory(), new BuilderParams { PlcTarget = PlcTarget.None });

            IModule module = builder.AddModule(new FullyQualifiedName("Demo"));

            Assert.Equal("Demo", module.Name.ToString());
        }
    }
}
