using System;
using System.Reflection;
using Xunit;

public class TypeReferenceTests
{
    static TypeReference Int32Ref()
    {
        return new TypeReference("System.Int32") { Scope = new AssemblyScope { Name = "mscorlib" } };
    }

    [Fact]
    public void ResolvesPlainArrayAndPointerReferences()
    {
        Assert.Equal(typeof(int), TypeResolver.ResolveType(Int32Ref()));
        Assert.Equal(typeof(int[]), TypeResolver.ResolveType(new ArrayTypeReference(Int32Ref())));
        Assert.Equal(typeof(int).MakePointerType(), TypeResolver.ResolveType(new PointerTypeReference(Int32Ref())));
    }

    [Fact]
    public void UnknownTypeThrows()
    {
        TypeReference missing = new TypeReference("No.Such.Type") { Scope = new AssemblyScope { Name = "mscorlib" } };
        Assert.Throws<InvalidOperationException>(() => TypeResolver.ResolveType(missing));
    }

    class Sample
    {
        public int Count;
        public string Name;
        public int Value(int x) { return x; }
        public string Value(string s) { return s; }
        public T Echo<T>(T item) { return item; }
        public int Size { get; set; }
        public string Title { get; set; }
    }

    const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance;

    [Fact]
    public void SelectsMethodByReturnAndParameterTypes()
    {
        MethodBase[] methods = typeof(Sample).GetMethods(Public);
        MethodBase text = new ReflectionBinder(typeof(string)).SelectMethod(Public, methods, new[] { typeof(string) }, null);
        Assert.Equal(typeof(Sample).GetMethod("Value", new[] { typeof(string) }), text);
        Assert.Null(new ReflectionBinder(typeof(long)).SelectMethod(Public, methods, new[] { typeof(int) }, null));

        MethodInfo echo = (MethodInfo)new ReflectionBinder(typeof(int), new[] { typeof(int) }).SelectMethod(Public, methods, new[] { typeof(int) }, null);
        Assert.Equal(typeof(Sample).GetMethod("Echo").MakeGenericMethod(typeof(int)), echo);
    }

    [Fact]
    public void InvokeMemberBindsGenericMethod()
    {
        ReflectionBinder binder = new ReflectionBinder(typeof(int), new[] { typeof(int) });
        Assert.Equal(5, typeof(Sample).InvokeMember("Echo", BindingFlags.InvokeMethod | Public, binder, new Sample(), new object[] { 5 }));
    }

    [Fact]
    public void BindsPropertyAndFieldByType()
    {
        ReflectionBinder binder = new ReflectionBinder(typeof(string));
        Assert.Equal("Title", binder.SelectProperty(Public, typeof(Sample).GetProperties(Public), typeof(string), new Type[0], null).Name);
        Assert.Equal("Name", binder.BindToField(Public, typeof(Sample).GetFields(Public), "text", null).Name);
    }
}
