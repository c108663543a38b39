namespace GalnoDex.Net.Adapter.Interop
{
    public delegate void ContextHandler(Context context);

    public delegate void IntentHandler(Intent intent);
}
