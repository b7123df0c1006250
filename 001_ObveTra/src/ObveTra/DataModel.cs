namespace ObveTra
{
}
