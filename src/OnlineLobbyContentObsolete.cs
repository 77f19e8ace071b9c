/*
 * Declares a MenuUpdatable subclass that adds no members.
 */
using Melvorio;

public class OnlineLobbyContentObsolete : MenuUpdatable
{
}
