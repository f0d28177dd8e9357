namespace Landlord
{
}
