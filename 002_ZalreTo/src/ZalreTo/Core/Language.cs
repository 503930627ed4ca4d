/*
 * Client language. The explicit values 0 to 2 fix the number each name has when cast to int.
 */
namespace ZalreTo.Core;

public enum Language
{
	cz = 0,
	sk = 1,
	en = 2
}
