// Stand-in for the host SDK's menu extension point: the host builds a context menu, lets each
// exported IMenu<TContext> add items, and reports the clicked item back.
namespace Ascon.Pilot.SDK.Menu
{
    public interface IMenu<TContext>
    {
        void Build(IMenuBuilder builder, TContext context);

        void OnMenuItemClick(string name, TContext context);
    }

    public interface IMenuBuilder
    {
        /// <summary>
        /// The number of items already in the menu.
        /// </summary>
        int Count { get; }

        IMenuItemBuilder AddItem(string name, int index);
    }

    public interface IMenuItemBuilder
    {
        IMenuItemBuilder WithHeader(string header);

        IMenuItemBuilder WithIsEnabled(bool isEnabled);

        /// <summary>
        /// The icon as image file bytes; null shows none.
        /// </summary>
        IMenuItemBuilder WithIcon(byte[] icon);
    }
}
